/*
 * Carries settings for a symmetric cipher call: data, key, IV as text, mode and padding.
 */
using System.Security.Cryptography;


namespace GARLATIX
{
    public class AesModel
    {
        public byte[] Data { get; set; }

        public byte[] Key { get; set; }

        public string IV { get; set; }

        public CipherMode Mode { get; set; }

        public PaddingMode Padding { get; set; }

    }
}
