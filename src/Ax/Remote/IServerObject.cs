namespace Ax.Remote
{
	/// <summary>
	/// 远程服务对象接口
	/// </summary>
	public interface IServerObject
	{
		/// <summary>
		/// 连接服务端，返回是否成功
		/// </summary>
		bool Connect(string guid, string info, string userName, string password);

		/// <summary>
		/// 断开连接，通知服务端释放环境
		/// </summary>
		void Disconnection(string guid);
	}
}
