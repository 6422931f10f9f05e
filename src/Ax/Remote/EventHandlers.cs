namespace Ax.Remote
{
	/// <summary>
	/// 连接状态改变时的处理方法
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="isConn">是否已经连接</param>
	public delegate void ConnectEventHandler(object sender, bool isConn);

	/// <summary>
	/// 回调数据完成时的处理方法
	/// </summary>
	/// <param name="datas"></param>
	public delegate void CallDataCompleteEventHandler(object[] datas);

	/// <summary>
	/// 同步一个文件之前的处理方法
	/// </summary>
	/// <param name="fileName"></param>
	public delegate void SynchroFileEventHandler(string fileName);

	/// <summary>
	/// 同步进度改变时的处理方法
	/// </summary>
	/// <param name="now"></param>
	/// <param name="maxCount"></param>
	public delegate void ProgressChangedEventHandler(int now, int maxCount);

	/// <summary>
	/// 同步完成时的处理方法
	/// </summary>
	/// <param name="isFailure">是否失败</param>
	public delegate void SynchroFulfillEventHandler(bool isFailure);
}
