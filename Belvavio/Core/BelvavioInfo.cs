/*
 * Holds fixed game-wide constants: the game title, design document version and save version.
 */
namespace Belvavio.Core
{
    public static class BelvavioInfo
    {
        public const string GameTitle="Belvavio: Bond of the Wild";
        public const string DesignDocVersion="2.0-ROO";
        public const int SaveVersion=1;
    }
}
