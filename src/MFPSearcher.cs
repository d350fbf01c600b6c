using System;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace Cylarel.Solution.Network
{
    /// <summary>
    /// A strong typed Event Argument class for passing found devices.
    /// </summary>
    /// <remarks>
    /// This class is simple Data Transfer class with <see cref="MFPSearcher.OnFound"/>.
    /// </remarks>
    public class FoundEventArg
    {
        private String m_dev_ip;
        private String m_dev_name;
        private String m_dev_desc;

        /// <summary>
        /// Constructs a FoundEventArg.
        /// </summary>
        /// <param name="deviceIP">The remote device's IP.</param>
        /// <param name="deviceName">A system name of remotedevice.</param>
        /// <param name="deviceDesc">A system description of remote device.</param>
        public FoundEventArg( String deviceIP, String deviceName, String deviceDesc )
        {
            m_dev_ip = deviceIP;
            m_dev_name = deviceName;
            m_dev_desc = deviceDesc;
        }

        /// <value>The remote device's IP address.</value>
        public String DeviceIP
        {
            get { return m_dev_ip; }
        }

        /// <value>The device's system name of remote device.</value>
        public String DeviceName
        {
            get { return m_dev_name; }
        }

        /// <value>The device's system description of remote device.</value>
        public String DeviceDescription
        {
            get { return m_dev_desc; }
        }
    }

    /// <summary>
    /// Search a device with configured System name.
    /// </summary>
    /// <remarks>
    /// This class search a device with configured device name.
    /// As there isn't any remote device if don't call <see cref="AddTarget"/>.
    /// If have one or more device(s) with the system name(that called as a target name),
    /// the device's Description also will be returned.
    /// </remarks>
    public class MFPSearcher
    {
        private Worker              m_workerObject     = null;
        private Thread              m_workerThread     = null;
        private Dictionary<String, String> m_target    = null; // device kind a.k.a sysName/scan name

        /// <value>A default timeout value.</value> 
        public int DefaultTimeout = 3000;

        /// <value>An address where a search request is sent.</value>
        public IPAddress BroadcastAddress = IPAddress.Broadcast;

        /// <summary>
        /// A callback function is called when a MFP is found 
        /// and sends a message(as SNMP) about device's system description.
        /// </summary>
        /// <param name="e">A variable for EventArgs</param>
        public delegate void DeviceFoundEvent( FoundEventArg e );

        public delegate void SearchCompletedEvent();

        /// <summary>
        /// Occurs when a device with a target system name is found.
        /// </summary>
        public event DeviceFoundEvent OnFound;
        public event SearchCompletedEvent OnCompleted;

        /// <summary>
        /// Constructs a MFPSearcher.
        /// </summary>
        public MFPSearcher()
        {
            m_workerObject = new Worker( this );
            m_target       = new Dictionary<String, String>();
        }

        /// <summary>
        /// Stop a search thread.
        /// </summary>
        /// <remarks>
        /// after this method return, <see cref="MFPSearcher.OnFound"/> and
        /// <see cref="MFPSearcher.OnCompleted"/> will never be called
        /// when a remote device sends a response(SNMP)
        /// </remarks>
        public void Stop()
        {
            m_workerObject.RequestStop();
        }

        /// <summary>
        /// Search a device with timeout is seted automaticaly.
        /// </summary>
        /// <remarks>
        /// if a thread is runned, this thread will be canceled.
        /// </remarks>
        public void Start()
        {
            Start( DefaultTimeout );
        }

        /// <summary>
        /// Search a device with a specific timeout.
        /// </summary>
        /// <remarks>
        /// if a thread is runned, this thread will be canceled.
        /// </remarks>
        /// <param name="timeout">A waiting time to receive a response from remote device.</param>
        public void Start( int timeout )
        {
            // Signals any running search to end. The new search gets a worker, and so an event,
            // of its own, which the ending search can no longer set.
            Stop();
            m_workerObject = new Worker( this );

            // Each search runs on a new thread. The timeout is passed as an object and cast back
            // to int in DoWork.
            m_workerThread = new Thread( m_workerObject.DoWork );
            m_workerThread.Start( timeout );
        }

        /// <summary>
        /// Add a target systen name to search.
        /// </summary>
        /// <remarks>
        /// This function MUST be called before <see cref="MFPSearcher.Start()"/>.
        /// </remarks>
        public void AddTarget( String sysName, String descr )
        {
            // Dictionary.Add throws on a duplicate or null system name. Targets are read by the
            // worker thread during a search.
            m_target.Add( sysName, descr );
        }

        private class Worker
        {
            private MFPSearcher m_searcher;
            private ManualResetEvent m_event;
            private const int SnmpPort = 161;

            private byte[] Request = new byte[]
            {
                0x30, 0x26, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62,
                0x6c, 0x69, 0x63, 0xa0, 0x19, 0x02, 0x01, 0x02, 0x02, 0x01,
                0x00, 0x02, 0x01, 0x00, 0x30, 0x0e, 0x30, 0x0c, 0x06, 0x08,
                0x2b, 0x06, 0x01, 0x02, 0x01, 0x01, 0x01, 0x00, 0x05, 0x00
            };

            public Worker( MFPSearcher searcher )
            {
                m_searcher = searcher;
                m_event    = new ManualResetEvent(false);
            }

            public void DoWork( object data )
            {
                int timeout = (int)data;
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sock.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1 );
                sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

                try
                {
                    m_event.Reset();
                    // Without a found handler there is nothing to report, so no query is sent and
                    // Stopper is never started. The finally block still runs and closes the socket.
                    if ( m_searcher.OnFound == null )
                        return;

                    // Sized to the socket's receive buffer so a single datagram fits without
                    // truncation.
                    byte[] recvBuffer   = new byte[sock.ReceiveBufferSize];
                    EndPoint remoteIP   = new IPEndPoint(IPAddress.Any, 0);
                    Thread stopper = new Thread( new Stopper( sock, timeout, m_event).Start);
                    stopper.Start();

                    // send message
                    EndPoint remoteBroadcast = new IPEndPoint(m_searcher.BroadcastAddress, SnmpPort);
                    // A single broadcast query; devices that miss it are not asked again within
                    // this search.
                    sock.SendTo(Request, remoteBroadcast);

                    // receive response
                    while (!m_event.WaitOne(0, false))
                    {
                        // Blocks until a datagram arrives. The loop condition is only checked
                        // between datagrams, so after Stop or the timeout the loop ends through
                        // the SocketException or ObjectDisposedException raised when Stopper has
                        // closed the socket.
                        int size = sock.ReceiveFrom(recvBuffer, ref remoteIP);
                        String sysName = ParseMessages(recvBuffer, size);
                        string descr;

                        // Only exact, case-sensitive matches against the names registered through
                        // AddTarget are reported. The description comes from that registration,
                        // not from the reply.
                        if (m_searcher.m_target.TryGetValue(sysName, out descr))
                        {
                            IPEndPoint remoteEP = (IPEndPoint)remoteIP;
                            // Raised on the worker thread, not the caller's thread. Windows Forms
                            // handlers must marshal to the UI thread before touching controls.
                            m_searcher.OnFound(new FoundEventArg(remoteEP.Address.ToString(),
                                                              sysName, descr));
                        }
                    }
                }
                catch ( SocketException )
                {
                }
                catch ( ObjectDisposedException )
                {
                }
                finally
                {
                    // The socket is closed here, and setting the event wakes Stopper early when
                    // the loop exits for any reason, instead of after the full timeout.
                    // OnCompleted is raised even when no listener was attached or the search was
                    // stopped.
                    sock.Close();
                    m_event.Set();
                    if (m_searcher.OnCompleted != null)
                        m_searcher.OnCompleted();
                }
            }

            public bool RequestStop()
            {
                // Returns false when the event is already set, meaning the search has already
                // stopped or finished.
                if (m_event.WaitOne(0, false))
                    return false;

                m_event.Set();
                return true;
            }

            // Parse System Name from SNMP's response packet
            // This will be return a String, even if error.
            private String ParseMessages(Byte[] response, int size)
            {
                if (response == null)
                    throw new ArgumentNullException("message is cannot null");

                // Invalid response
                if (size < 40 || size > response.Length ||
                    response[0] != 0x30 || response[13] != 0xa2 || response[20] != 0x00)
                    return "";
                
                int i = 39;
                // This is a length byte in either short or long form. In short form, a value of
                // 0x0A means 10 name bytes starting at index 40. In long form with one length
                // byte, 0x81 followed by 0xC8 means 200 name bytes starting at index 41.
                int size_of_sysName = response[i];
                
                // get length of sysName
                if ((size_of_sysName & 0x80) != 0)
                {
                    if ((size_of_sysName & 0x7f) == 0x01)
                    {
                        if (i + 1 >= size)
                            return "";
                        i++;
                        size_of_sysName = response[i];
                        i++;
                    }
                }
                else
                    i++;

                // Ensures the copy stays within the bytes actually received. Otherwise a name
                // length larger than the datagram would read stale buffer contents.
                if (i > size || size_of_sysName > size - i)
                    return "";

                byte[] sysname = new byte[size_of_sysName];
                Array.Copy(response, i, sysname, 0, size_of_sysName);
                // Bytes outside the ASCII range are decoded as '?'.
                return Encoding.ASCII.GetString(sysname);
            }

            private bool IsTarget( String sysName )
            {
                string descr;
                if (m_searcher.m_target.TryGetValue(sysName, out descr))
                    return true;

                return false;
            }

            private class Stopper
            {
                private Socket m_socket;
                private int    m_timeout;
                private ManualResetEvent m_event;

                public Stopper( Socket socket, int timeout, ManualResetEvent mrevent )
                {
                    m_socket  = socket;
                    m_timeout = timeout;
                    m_event   = mrevent;
                }

                public void Start()
                {
                    // Waits until the timeout passes or the shared event is set, whichever comes
                    // first, then closes the socket. Closing is what unblocks a pending
                    // ReceiveFrom in DoWork, because the event alone cannot interrupt a blocking
                    // receive.
                    m_event.WaitOne(m_timeout, false);
                   
                    try
                    {
                        if ( m_socket != null )
                            m_socket.Close();
                    }
                    catch( SocketException )
                    {
                    }
                }
            }
        }
    }
}
