/*
 * Server notice; MainWindow shows its content when it is not empty.
 */
namespace _IXDEZA.Net.DataTypes
{
    public class NoticeInfo
    {
        public string content;
    }
}
