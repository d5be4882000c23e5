namespace _IXDEZA.Net
{
    /// <summary>
    /// 提供HTTP请求方式的格式
    /// </summary>
    public enum Methods { GET = 0, POST, DELETE, PATCH, PUT }

    /// <summary>
    /// 文件传输类型
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// 上传
        /// </summary>
        upload = 1,
        /// <summary>
        /// 下载
        /// </summary>
        download = 0
    }
}
