// Stand-in for the maker's EncryptionModule: returns the text as given and decodes nothing,
// so hidden credentials stay hidden.
namespace EncryptionModule
{
    public static class Encrypter
    {
        public static string Decrypt(string text)
        {
            return text;
        }
    }
}
