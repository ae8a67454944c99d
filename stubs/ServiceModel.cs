// Stand-in for WCF's named pipe (System.ServiceModel), which Mono can't carry: each call crosses a
// local named pipe, written by BinaryFormatter. Only the members that the code calls.
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace System.ServiceModel
{
    /// <summary>
    /// Carries each call over a local named pipe named by the address path. PipeProxy opens one
    /// connection per call and sends the method name and arguments. ServiceHost's thread invokes
    /// the method on its single instance by reflection and returns the result, the arguments after
    /// the call and any error message.
    /// </summary>
    public class ServiceContractAttribute : Attribute { }

    public class OperationContractAttribute : Attribute { }

    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message) : base(message) { }
    }

    public enum NetNamedPipeSecurityMode { None }

    public class NetNamedPipeBinding
    {
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode) { }

        public long MaxReceivedMessageSize { get; set; } = 65536;
    }

    public class EndpointAddress
    {
        internal readonly string Uri;

        public EndpointAddress(string uri) { Uri = uri; }
    }

    public class ChannelFactory<T>
    {
        public static T CreateChannel(NetNamedPipeBinding binding, EndpointAddress address)
        {
            return (T)new PipeProxy(typeof(T), address.Uri, binding.MaxReceivedMessageSize).GetTransparentProxy();
        }
    }

    public class ServiceHost
    {
        private readonly object m_service;
        private Type m_contract;
        private string m_pipe;
        private Thread m_thread;
        private volatile bool m_open;

        public ServiceHost(object singletonInstance) { m_service = singletonInstance; }

        /// <summary>
        /// The binding is ignored, so the host accepts requests of any size, while WCF applies
        /// MaxReceivedMessageSize on the service side too.
        /// </summary>
        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            m_contract = implementedContract;
            m_pipe = Pipe.Name(address);
        }

        public void Open()
        {
            NamedPipeServerStream first = Listen();
            m_open = true;
            m_thread = new Thread(() => Serve(first)) { IsBackground = true };
            m_thread.Start();
        }

        private void Serve(NamedPipeServerStream stream)
        {
            while (m_open)
            {
                stream.WaitForConnection();
                // the next listener is made before this one closes, so that no caller finds none
                NamedPipeServerStream next = Listen();
                using (stream)
                    try
                    {
                        if (m_open)
                            Pipe.Send(stream, Call((object[])Pipe.Receive(stream, long.MaxValue)));
                    }
                    catch (IOException)
                    {
                        // the caller went away
                    }
                stream = next;
            }
            stream.Dispose();
        }

        private object[] Call(object[] request)
        {
            object[] args = (object[])request[1];
            try
            {
                return new object[] { m_contract.GetMethod((string)request[0]).Invoke(m_service, args), args, null };
            }
            catch (TargetInvocationException ex)
            {
                // The service's own exception message reaches the caller as a
                // CommunicationException, while WCF by default sends a generic fault message
                // unless exception details are included in faults.
                return new object[] { null, null, ex.InnerException.Message };
            }
        }

        private NamedPipeServerStream Listen()
        {
            return new NamedPipeServerStream(m_pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        public void Close()
        {
            if (!m_open)
                return;
            m_open = false;
            // wakes the thread that waits for a connection
            using (NamedPipeClientStream wake = new NamedPipeClientStream(m_pipe))
                wake.Connect(1000);
            m_thread.Join();
        }
    }

    internal class PipeProxy : RealProxy
    {
        private readonly string m_pipe;
        private readonly long m_maxReceivedMessageSize;

        public PipeProxy(Type contract, string address, long maxReceivedMessageSize) : base(contract)
        {
            m_pipe = Pipe.Name(address);
            m_maxReceivedMessageSize = maxReceivedMessageSize;
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object[] reply;
            try
            {
                using (NamedPipeClientStream stream = new NamedPipeClientStream(m_pipe))
                {
                    stream.Connect(1000);
                    Pipe.Send(stream, new object[] { call.MethodName, call.Args });
                    reply = (object[])Pipe.Receive(stream, m_maxReceivedMessageSize);
                }
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex as CommunicationException ?? new CommunicationException(ex.Message), call);
            }
            if (reply[2] != null)
                return new ReturnMessage(new CommunicationException((string)reply[2]), call);
            object[] args = (object[])reply[1];
            return new ReturnMessage(reply[0], args, args.Length, call.LogicalCallContext, call);
        }
    }

    // a message on the pipe: its length, then its bytes
    internal static class Pipe
    {
        public static string Name(string address)
        {
            return new Uri(address).AbsolutePath.Trim('/');
        }

        public static void Send(Stream stream, object message)
        {
            MemoryStream buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, message);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((int)buffer.Length);
            writer.Write(buffer.ToArray());
        }

        public static object Receive(Stream stream, long maxSize)
        {
            BinaryReader reader = new BinaryReader(stream);
            int size = reader.ReadInt32();
            if (size > maxSize)
                throw new CommunicationException("The message exceeds MaxReceivedMessageSize.");
            return new BinaryFormatter().Deserialize(new MemoryStream(reader.ReadBytes(size)));
        }
    }
}
