// Stand-in for the NokitaKaze.Base58Check package (not served): only the member the code calls
// (the MHL part's AscMhlHelper and ExecutionLogic's IOLogic, for the C4 id), handed on to SimpleBase's Bitcoin alphabet.
namespace NokitaKaze.Base58Check
{
    public static class Base58CheckEncoding
    {
        /// <summary>
        /// Plain Base58 (Bitcoin alphabet, no checksum); each leading zero byte gives a '1'.
        /// </summary>
        public static string EncodePlain(byte[] data)
        {
            return SimpleBase.Base58.Bitcoin.Encode(data);
        }
    }
}
