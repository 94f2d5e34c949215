// Stand-in for ProtoBufRemote, the RPC library MainServer was written against (no registry serves it).
// It holds only what WorkingThread calls. Wire format, in both directions over the TCP stream:
// each message is an RpcMessage written with protobuf-net SerializeWithLengthPrefix(..., PrefixStyle.Base128, 0).
// A call carries the method's name and its arguments; the answer carries the same Id and the result, or the
// exception's message in Error. Each argument and the result is serialized alone with protobuf-net as its
// declared type (Pack/Unpack); a null value is an empty array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ProtoBuf;
using ProtoBuf.Meta;

namespace ProtoBufRemote
{
	[ProtoContract]
	public class RpcMessage
	{
		[ProtoMember(1)] public int Id;
		[ProtoMember(2)] public string Method;
		[ProtoMember(3)] public List<byte[]> Args = new List<byte[]>();
		[ProtoMember(4)] public byte[] Result;
		[ProtoMember(5)] public string Error;

		public static byte[] Pack(object value)
		{
			MemoryStream ms = new MemoryStream();
			if (value != null)
				RuntimeTypeModel.Default.Serialize(ms, value);
			return ms.ToArray();
		}

		public static object Unpack(byte[] data, Type type)
		{
			if (data == null || data.Length == 0)
				return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
			return RuntimeTypeModel.Default.Deserialize(new MemoryStream(data), null, type);
		}
	}

	public class RpcController
	{
		internal Type m_type;
		internal object m_service;
	}

	public class RpcServer
	{
		private RpcController m_controller;

		public RpcServer(RpcController controller)
		{
			m_controller = controller;
		}

		public void RegisterService<T>(T service)
		{
			m_controller.m_type = typeof(T);
			m_controller.m_service = service;
		}
	}

	public class NetworkStreamRpcChannel
	{
		private RpcController m_controller;
		private NetworkStream m_stream;
		private Thread m_thread;

		public NetworkStreamRpcChannel(RpcController controller, NetworkStream stream)
		{
			m_controller = controller;
			m_stream = stream;
		}

		public void Start()
		{
			m_thread = new Thread(ReadLoop);
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		public void CloseAndJoin(bool join)
		{
			m_stream.Close();
			if (join)
				m_thread.Join();
		}

		private void ReadLoop()
		{
			try
			{
				RpcMessage call;
				while ((call = Serializer.DeserializeWithLengthPrefix<RpcMessage>(m_stream, PrefixStyle.Base128, 0)) != null)
				{
					RpcMessage answer = new RpcMessage { Id = call.Id };
					try
					{
						MethodInfo method = m_controller.m_type.GetMethod(call.Method);
						ParameterInfo[] pars = method.GetParameters();
						object[] args = new object[pars.Length];
						for (int i = 0; i < pars.Length; i++)
							args[i] = RpcMessage.Unpack(i < call.Args.Count ? call.Args[i] : null, pars[i].ParameterType);
						answer.Result = RpcMessage.Pack(method.Invoke(m_controller.m_service, args));
					}
					catch (Exception ex)
					{
						answer.Error = (ex.InnerException ?? ex).Message;
					}
					Serializer.SerializeWithLengthPrefix(m_stream, answer, PrefixStyle.Base128, 0);
				}
			}
			catch (Exception)
			{
			}
			m_stream.Close();
		}
	}
}
