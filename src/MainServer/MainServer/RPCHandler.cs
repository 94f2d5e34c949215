/*
 * Class holding a TcpListener field, with an empty constructor.
 */
using System.Net.Sockets;
using SPZCommons;

namespace MainServer
{
  class RPCHandler
  {
    TcpListener tcpListener;

    public RPCHandler()
    {

    }
  }
}
