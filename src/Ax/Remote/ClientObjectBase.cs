using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Runtime.Remoting.Proxies;
using System.Collections.Generic;
using Ax.Remote;

namespace Ax.Remote
{
    /*
     * 客户端组件基类，具有如下功能：
     * 1、用于传递应用程序的参数内容到服务端
     *      包括连接参数、用户参数
     * 2、为应用服务器提供连接与断开连接的主要接口
     * 3、返回远程调用的数据包

        调用结束后返回的数据为客户端接收的数据
     * 
     */

    public abstract class ClientObjectBase : System.ComponentModel.Component
    {
        //客户端会话标识
        protected string guid;
        //远程服务对象
        protected IServerObject serverObject;
        //当前窗口线程
        protected SynchronizationContext syncContext;
        /// <summary>
        /// The channel made by InitializeChannel, kept so Disconnection can unregister it.
        /// </summary>
        private IChannel Channel;

        //是否已经连接
        protected bool isConn = false;

        //连接上时触发
        private ConnectEventHandler _ConnectedHandler;
        //调用完成后可以触发此事件
        private CallDataCompleteEventHandler _CallDataComplete;

        private string _url;
        private string _servername;
        private string _username;
        private string _userpassword;

        /// <summary>
        /// The guid in "N" format is 32 hex digits without hyphens and identifies this client's
        /// session to the server for Connect and Disconnection.
        /// </summary>
        public ClientObjectBase()
        {
            guid = Guid.NewGuid().ToString("N");
            // Null when constructed on a thread without a context; PostOrSend then runs handlers
            // directly on the calling thread.
            syncContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// 获取或设置远程服务器的地址。如 127.0.0.1:8888
        /// </summary>
        [System.ComponentModel.Description("获取或设置远程服务器的地址。如 127.0.0.1:8888")]
        [System.ComponentModel.Category("连接参数")]
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// 获取或设置远程服务端的标识名
        /// </summary>
        [System.ComponentModel.Category("连接参数")]
        [System.ComponentModel.Description("获取或设置远程服务端的标识名")]
        public string ServerName
        {
            get { return _servername; }
            set { _servername = value; }
        }

        /// <summary>
        /// 获取或设置登陆的用户名
        /// </summary>
        [System.ComponentModel.Category("连接参数")]
        [System.ComponentModel.Description("获取或设置登陆的用户名")]
        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }

        /// <summary>
        /// 获取或设置登陆的密码
        /// </summary>
        [System.ComponentModel.Description("获取或设置登陆的密码")]
        [System.ComponentModel.Category("连接参数")]
        public string Password
        {
            get { return _userpassword; }
            set { _userpassword = value; }
        }

        //连接远程服务器
        private void InitializeRemoteObject()
        {
            // The proxy is built only once; Disconnection sets it back to null so the next connect
            // builds a fresh channel and proxy.
            if (serverObject == null)
            {
                InitializeChannel();

                serverObject = (IServerObject)RemotingServices.Connect(typeof(IServerObject), "tcp://" + Url + "/" + ServerName);
            }
        }

        /// <summary>
        /// 建立到远程服务器的连接
        /// </summary>
        /// 
        public virtual bool Connect(string info)
        {
            // Returns true when already connected without raising Connected again.
            if (isConn) return true;
            // Runs outside the try, so errors building the channel or proxy reach the caller.
            InitializeRemoteObject();
            try
            {
                // Any exception from the remote login is treated as a failed connection rather
                // than thrown.
                isConn = serverObject.Connect(guid, info, UserName, Password);
            }
            catch
            {
                isConn = false;
            }

            // Raised on success and on failure; handlers read isConn to tell which.
            OnConnected();
            return isConn;
        }

        public virtual void AsynchConnect(string info)
        {
            if (isConn)
            {
                return;
            }
            // Returns at once; the outcome is known only through the Connected event, raised from
            // the pool thread via PostOrSend.
            ThreadPool.QueueUserWorkItem(InitializeRemoteObject, info);
        }
        /// <summary>
        /// WaitCallback target for AsynchConnect; it repeats Connect's steps with the state object
        /// turned into a string, so null stays null.
        /// </summary>
        private void InitializeRemoteObject(object info)
        {
            InitializeRemoteObject();
            String ainfo = null;
            if (info != null)
            {
                ainfo = info.ToString();
            }
            try
            {
                isConn = serverObject.Connect(guid, ainfo, UserName, Password);
            }
            catch
            {
                isConn = false;
            }

            OnConnected();
        }
        /// <summary>
        /// 断开与远程服务器的连接
        /// </summary>
        public virtual void Disconnection()
        {
            if (!isConn) return;
            // Cleared first so a second call returns at the check above.
            isConn = false;

            //通知服务端释放环境
            try
            {
                // Server errors are ignored so local cleanup always proceeds.
                serverObject.Disconnection(guid);
            }
            catch
            {
            }

            serverObject = null;
            try
            {
                ChannelServices.UnregisterChannel(Channel);
            }
            catch
            {
            }

            // Reports the disconnect by calling SendConnected directly, so an override of
            // OnConnected is not run here.
            PostOrSend(SendConnected, null);
        }


        protected override void Dispose(bool disposing)
        {
            // Disconnects whether or not disposing is true; it returns early when not connected.
            Disconnection();
            base.Dispose(disposing);
        }

        private void InitializeChannel()
        {
            System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider serverProv = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
            // Low filter level limits which types the server-side formatter will deserialize from
            // incoming calls.
            serverProv.TypeFilterLevel = TypeFilterLevel.Low;

            BinaryClientFormatterSinkProvider clientProv = new BinaryClientFormatterSinkProvider();
            IDictionary props = new Hashtable();
            // Port 0 lets the TCP channel pick any free local port instead of a fixed one.
            props["port"] = 0;
            this.Channel = new TcpChannel(props, clientProv, serverProv);



            try
            {
                // Registration errors, such as a channel with the same name already being
                // registered, are ignored.
                ChannelServices.RegisterChannel(Channel, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 在原始窗体中异步执行到客户端
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="data"></param>
        private void PostOrSend(SendOrPostCallback cp, object data)
        {
            if (syncContext == null)
            {
                cp(data);
            }
            else
            {
                // Post is asynchronous, so SendConnected reads isConn when it runs, not when it
                // was queued.
                this.syncContext.Post(cp, data);
            }
        }

        /// <summary>
        /// 当与远程服务端建立连接后触发。
        /// </summary>
        [System.ComponentModel.Description("与远程服务端建立连接后触发")]
        [System.ComponentModel.Category("行为")]
        public event ConnectEventHandler Connected
        {
            add
            {
                // Same lock-free compare-and-swap subscription loop as the other events in this
                // class.
                ConnectEventHandler current = _ConnectedHandler;
                ConnectEventHandler newHandler;
                ConnectEventHandler comparand;
                do
                {
                    comparand = current;
                    newHandler = (ConnectEventHandler)Delegate.Combine(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<ConnectEventHandler>(ref _ConnectedHandler, newHandler, comparand);
                } while (comparand != current);
            }
            remove
            {
                ConnectEventHandler current = _ConnectedHandler;
                ConnectEventHandler newHandler;
                ConnectEventHandler comparand;
                do
                {
                    comparand = current;
                    newHandler = (ConnectEventHandler)Delegate.Remove(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<ConnectEventHandler>(ref _ConnectedHandler, newHandler, comparand);
                } while (comparand != current);
            }
        }


        protected virtual void OnConnected()
        {
            // Overridable hook; the default routes the event through the captured context.
            PostOrSend(SendConnected, null);
        }

        private void SendConnected(object data)
        {
            if (_ConnectedHandler == null)
                return;

            // The second argument is the current connection state, true after a successful login.
            _ConnectedHandler(this, isConn);
        }

        /// <summary>
        /// 回调数据完成后触发。
        /// </summary>
        [System.ComponentModel.Category("行为")]
        [System.ComponentModel.Description("回调数据完成后触发")]
        public event CallDataCompleteEventHandler CallDataComplete
        {
            add
            {
                // Compare-and-swap add, retried until no other thread has changed the field in
                // between.
                CallDataCompleteEventHandler current = _CallDataComplete;
                CallDataCompleteEventHandler newHandler;
                CallDataCompleteEventHandler comparand;
                do
                {
                    comparand = current;
                    newHandler = (CallDataCompleteEventHandler)Delegate.Combine(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<CallDataCompleteEventHandler>(ref _CallDataComplete, newHandler, comparand);
                } while (comparand != current);
            }
            remove
            {
                CallDataCompleteEventHandler current = _CallDataComplete;
                CallDataCompleteEventHandler newHandler;
                CallDataCompleteEventHandler comparand;
                do
                {
                    comparand = current;
                    newHandler = (CallDataCompleteEventHandler)Delegate.Remove(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<CallDataCompleteEventHandler>(ref _CallDataComplete, newHandler, comparand);
                } while (comparand != current);
            }
        }

        protected virtual void OnCallDataComplete(object[] datas)
        {
            // Runs on the calling thread; unlike Connected it is not marshaled through the
            // synchronization context.
            if (_CallDataComplete == null)
                return;

            _CallDataComplete(datas);
        }

        private void SendCallDataComplete(object data)
        {
            // A null payload raises nothing; otherwise it must be an object array or the cast
            // throws.
            if (data == null)
                return;

            OnCallDataComplete((object[])data);
        }


    }

}
