/*
 * Holds a file name, a URL and a transfer direction, which defaults to download when the
 * constructor call omits it.
 */
namespace _IXDEZA.Net
{
    public class TransferFileInfo
    {
        public string Filename, Url;
        public TransferType Type;

        public TransferFileInfo()
        {

        }
        public TransferFileInfo(string filename, string url, TransferType type = TransferType.download)
        {
            this.Filename = filename;
            this.Url = url;
            this.Type = type;
        }

    }

}
