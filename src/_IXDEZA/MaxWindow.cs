namespace _IXDEZA
{
	/// <summary>
	/// 宽度超过1800的工作区所用的主窗口，与MainWindow同一界面
	/// </summary>
	public class MaxWindow : MainWindow
	{
	}
}
