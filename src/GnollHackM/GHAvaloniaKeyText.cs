/*
 * Sorts a Mac Option-key press into text, a meta letter or default handling, based on its produced
 * symbol and its base character.
 */
namespace GnollHackM
{
    internal static class GHAvaloniaKeyText
    {
        public static GHMacOptionKeyKind ClassifyMacOption(char baseCharacter, string keySymbol, bool allowOptionKeys)
        {
            // Only single printable ASCII symbols from '!' to '~' count as text, so space and
            // non-ASCII symbols fall through to the letter test.
            if (allowOptionKeys
                && keySymbol != null && keySymbol.Length == 1 && keySymbol[0] >= '!' && keySymbol[0] <= '~')
            {
                return GHMacOptionKeyKind.Text;
            }

            if ((baseCharacter >= 'a' && baseCharacter <= 'z')
                || (baseCharacter >= 'A' && baseCharacter <= 'Z'))
            {
                return GHMacOptionKeyKind.MetaLetter;
            }

            return GHMacOptionKeyKind.Default;
        }
    }
}
