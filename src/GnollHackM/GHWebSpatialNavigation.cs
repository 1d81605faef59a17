using System;
using System.Text.Json;

namespace GnollHackM
{
    /// <summary>
    /// The choices of GHWebGamepadNavigator over a GHWebSnapshot: which element a direction moves
    /// to, where focus starts, and how far one scroll step goes.
    /// </summary>
    public static class GHWebSpatialNavigation
    {
        /// <summary>One line, as GHGamepadPageNavigator steps; also the step before any viewport is known.</summary>
        private const double LineScrollStep = 48.0;
        private const double ScrollStepFraction = 0.25;
        /// <summary>A candidate off to the side counts this many times its sideways gap.</summary>
        private const double OrthogonalWeight = 2.0;

        /// <summary>
        /// A script's value as text: null for no value ("null", "undefined" or nothing), and a
        /// string that a host gave as JSON ("\"D~1\"") without its quotes and escapes.
        /// </summary>
        public static string NormalizeScriptResult(string result)
        {
            string text = result?.Trim();
            if (string.IsNullOrEmpty(text) || text == "null" || text == "undefined")
            {
                return null;
            }

            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                try
                {
                    return JsonSerializer.Deserialize<string>(text);
                }
                catch (JsonException)
                {
                    return null;
                }
            }

            return text;
        }

        /// <summary>A quarter of the viewport height, never less than one line; 800 gives 200.</summary>
        public static double ScrollStep(double viewportHeight)
        {
            double step = viewportHeight * ScrollStepFraction;
            return double.IsFinite(step) && step > LineScrollStep ? step : LineScrollStep;
        }

        /// <summary>The focus is a candidate and shows in the viewport.</summary>
        public static bool HasUsableFocus(GHWebSnapshot snapshot)
        {
            return snapshot != null && snapshot.FocusPosition >= 0 && snapshot.FocusPosition < snapshot.Candidates.Count &&
                IsVisible(snapshot, snapshot.Candidates[snapshot.FocusPosition]);
        }

        /// <summary>
        /// The topmost (then leftmost) candidate showing in the viewport, in the area when it has
        /// one there, else in any area; -1 when none shows.
        /// </summary>
        public static int FindTopVisible(GHWebSnapshot snapshot, char area)
        {
            int best = -1;
            for (int i = 0; i < snapshot.Candidates.Count; i++)
            {
                GHWebSnapshot.Candidate c = snapshot.Candidates[i];
                if (!IsVisible(snapshot, c))
                {
                    continue;
                }

                if (best < 0)
                {
                    best = i;
                    continue;
                }

                GHWebSnapshot.Candidate b = snapshot.Candidates[best];
                bool inArea = c.Area == area;
                if (inArea != (b.Area == area))
                {
                    if (inArea)
                    {
                        best = i;
                    }
                }
                else if (c.Bounds.Y < b.Bounds.Y || (c.Bounds.Y == b.Bounds.Y && c.Bounds.X < b.Bounds.X))
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// The nearest candidate of the focus's area lying in the direction: both its edges lie
        /// beyond the focus's edges that way (so a container of the focus or a taller neighbour
        /// on the same row does not count). The distance is the gap ahead plus twice the gap to
        /// the side, so an element straight ahead wins over a closer one off to the side.
        /// -1 when there is no focus or nothing lies that way.
        /// </summary>
        public static int FindTarget(GHWebSnapshot snapshot, GHWebDirection dir)
        {
            if (snapshot == null || snapshot.FocusPosition < 0 || snapshot.FocusPosition >= snapshot.Candidates.Count)
            {
                return -1;
            }

            GHWebSnapshot.Candidate focus = snapshot.Candidates[snapshot.FocusPosition];
            GHWebRect f = focus.Bounds;
            int best = -1;
            double bestScore = double.MaxValue;
            for (int i = 0; i < snapshot.Candidates.Count; i++)
            {
                GHWebSnapshot.Candidate c = snapshot.Candidates[i];
                GHWebRect r = c.Bounds;
                if (i == snapshot.FocusPosition || c.Area != focus.Area || r.IsEmpty)
                {
                    continue;
                }

                double ahead;
                double side;
                switch (dir)
                {
                    case GHWebDirection.Up:
                        if (!(r.Y < f.Y && r.Bottom < f.Bottom))
                        {
                            continue;
                        }

                        ahead = f.Y - r.Bottom;
                        side = Gap(r.X, r.Right, f.X, f.Right);
                        break;
                    case GHWebDirection.Down:
                        if (!(r.Y > f.Y && r.Bottom > f.Bottom))
                        {
                            continue;
                        }

                        ahead = r.Y - f.Bottom;
                        side = Gap(r.X, r.Right, f.X, f.Right);
                        break;
                    case GHWebDirection.Left:
                        if (!(r.X < f.X && r.Right < f.Right))
                        {
                            continue;
                        }

                        ahead = f.X - r.Right;
                        side = Gap(r.Y, r.Bottom, f.Y, f.Bottom);
                        break;
                    default:
                        if (!(r.X > f.X && r.Right > f.Right))
                        {
                            continue;
                        }

                        ahead = r.X - f.Right;
                        side = Gap(r.Y, r.Bottom, f.Y, f.Bottom);
                        break;
                }

                double score = Math.Max(0, ahead) + OrthogonalWeight * side;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>The gap between two spans on one axis; 0 when they overlap.</summary>
        private static double Gap(double start, double end, double otherStart, double otherEnd)
        {
            return Math.Max(0, Math.Max(start - otherEnd, otherStart - end));
        }

        private static bool IsVisible(GHWebSnapshot snapshot, GHWebSnapshot.Candidate c)
        {
            GHWebRect r = c.Bounds;
            return !r.IsEmpty && r.Right > 0 && r.Bottom > 0 && r.X < snapshot.ViewportWidth && r.Y < snapshot.ViewportHeight;
        }
    }
}
