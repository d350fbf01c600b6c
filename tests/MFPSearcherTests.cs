/*
 * Tests MFPSearcher against a real snmpd on loopback and against a UDP socket the test drives by
 * hand as the device. Each test gets a fresh searcher with two targets. Found and completed events
 * are recorded, completions with timestamps, and each event releases a semaphore the tests wait on
 * with a time limit. m_foundGate lets a test hold the searcher inside OnFound to probe timeouts
 * and restarts while a handler still runs. Forged replies start from a copy of the searcher's own
 * request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Cylarel.Solution.Network.Tests
{
    /// <summary>
    /// Runs Debian's snmpd on 127.0.0.1:161 as the device, for as long as the tests run.
    /// </summary>
    public class SnmpdFixture : IDisposable
    {
        public const String DeviceName = "MFP-A";
        private Process m_snmpd;

        public SnmpdFixture()
        {
            // Set by the output handler once snmpd logs its version line; -Lo sends the log to
            // standard output, which is redirected and read line by line.
            ManualResetEvent ready = new ManualResetEvent( false );
            m_snmpd = new Process();
            m_snmpd.StartInfo = new ProcessStartInfo( "snmpd",
                "-f -C --rocommunity=public --sysdescr=" + DeviceName + " -Lo udp:127.0.0.1:161" );
            m_snmpd.StartInfo.RedirectStandardOutput = true;
            m_snmpd.OutputDataReceived += ( sender, e ) =>
            {
                if ( e.Data != null && e.Data.StartsWith( "NET-SNMP version" ) )
                    ready.Set();
            };
            m_snmpd.Start();
            m_snmpd.BeginOutputReadLine();
            // Waits at most 10 s; on a timeout the constructor throws, so the class's tests fail
            // instead of hanging.
            if ( !ready.WaitOne( 10000 ) )
                throw new InvalidOperationException( "snmpd did not start" );
        }

        public void Dispose()
        {
            m_snmpd.Kill();
            m_snmpd.WaitForExit();
        }
    }

    public class MFPSearcherTests : IClassFixture<SnmpdFixture>
    {
        /// <summary>
        /// xUnit builds the class afresh for each test, so these fields carry no state between
        /// tests, while the snmpd fixture is shared.
        /// </summary>
        private MFPSearcher m_searcher = new MFPSearcher();
        private List<FoundEventArg> m_found = new List<FoundEventArg>();
        private List<long> m_completed = new List<long>();
        private Stopwatch m_clock = Stopwatch.StartNew();
        private SemaphoreSlim m_foundSignal = new SemaphoreSlim( 0 );
        private SemaphoreSlim m_completedSignal = new SemaphoreSlim( 0 );
        /// <summary>
        /// Starts open, so OnFound returns at once unless a test resets it. The handler releases
        /// m_foundSignal before waiting, so the test learns of a find even while holding it.
        /// </summary>
        private ManualResetEventSlim m_foundGate = new ManualResetEventSlim( true );

        public MFPSearcherTests()
        {
            m_searcher.BroadcastAddress = IPAddress.Loopback;
            m_searcher.AddTarget( SnmpdFixture.DeviceName, "Office printer" );
            m_searcher.AddTarget( "MFP-B", "Lab printer" );
            m_searcher.OnFound += delegate( FoundEventArg e )
            {
                lock ( m_found )
                    m_found.Add( e );
                m_foundSignal.Release();
                m_foundGate.Wait();
            };
            m_searcher.OnCompleted += delegate()
            {
                lock ( m_completed )
                    m_completed.Add( m_clock.ElapsedMilliseconds );
                m_completedSignal.Release();
            };
        }

        [Fact]
        public void SearchReportsTheRegisteredDeviceThenCompletes()
        {
            m_foundGate.Reset(); // a handler still running when the timeout closes the socket
            m_searcher.Start( 1000 );
            Assert.True( m_foundSignal.Wait( 5000 ) );
            // 1500 ms passes the 1000 ms timeout while the handler is still held, and the test
            // still expects one completion and one find.
            Thread.Sleep( 1500 );
            m_foundGate.Set();

            Assert.True( m_completedSignal.Wait( 5000 ) );
            FoundEventArg found = Assert.Single( m_found );
            Assert.Equal( "127.0.0.1", found.DeviceIP );
            Assert.Equal( SnmpdFixture.DeviceName, found.DeviceName );
            Assert.Equal( "Office printer", found.DeviceDescription );
        }

        [Fact]
        public void StopEndsTheSearchLongBeforeItsTimeout()
        {
            const int timeout = 30000;
            m_searcher.Start( timeout );
            Assert.True( m_foundSignal.Wait( 5000 ) );

            m_searcher.Stop();

            // 3000 ms, a tenth of the timeout, tells a stop apart from a search that ran to its
            // timeout.
            Assert.True( m_completedSignal.Wait( timeout / 10 ) );
        }

        [Fact]
        public void StartDuringASearchEndsItAndRunsTheNewSearchForItsOwnTimeout()
        {
            const int timeout = 3000;
            m_foundGate.Reset(); // holds the first search in OnFound until the second has begun
            m_searcher.Start( 30000 );
            Assert.True( m_foundSignal.Wait( 5000 ) );

            long restarted = m_clock.ElapsedMilliseconds;
            m_searcher.Start( timeout );
            Thread.Sleep( 300 );
            m_foundGate.Set();

            // The first completion, from the replaced search, must come within 300 ms; the second
            // within 6000 ms.
            Assert.True( m_completedSignal.Wait( timeout / 10 ) );
            Assert.True( m_completedSignal.Wait( timeout * 2 ) );
            // m_completed[1] is the new search's end; with timeout 3000 it must come at least 2700
            // ms after the restart.
            Assert.True( m_completed[1] - restarted >= timeout * 9 / 10,
                "the new search ended after " + ( m_completed[1] - restarted ) + " ms" );
        }

        [Fact]
        public void OnlyAGoodReplyWithARegisteredNameIsReported()
        {
            IPAddress address = IPAddress.Parse( "127.0.0.2" );
            using Socket device = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
            device.Bind( new IPEndPoint( address, 161 ) );
            device.ReceiveTimeout = 5000;
            m_searcher.BroadcastAddress = address;
            m_searcher.Start( 30000 );

            byte[] request = new byte[100];
            EndPoint searcher = new IPEndPoint( IPAddress.Any, 0 );
            // The first datagram received is taken as the searcher's request, and its source
            // endpoint is where the replies go.
            device.ReceiveFrom( request, ref searcher );

            byte[] failed = Reply( request, "MFP-A", 5 );
            failed[20] = 0x02;
            byte[][] replies =
            {
                failed,                                   // error-status not 0
                Reply( request, "MFP-A", 5 )[..39],       // shorter than 40 bytes
                Reply( request, "MFP-AX", 6 ),            // a name not registered
                Reply( request, "MFP-", 5 ),              // name runs past the end, onto a stale 'A'
                Reply( request, "MFP-B", 5 ),             // the good one
            };
            // The bad replies are sent before the good one.
            foreach ( byte[] reply in replies )
                device.SendTo( reply, searcher );

            Assert.True( m_foundSignal.Wait( 5000 ) );
            m_searcher.Stop();
            Assert.True( m_completedSignal.Wait( 5000 ) );
            FoundEventArg found = Assert.Single( m_found );
            Assert.Equal( "127.0.0.2", found.DeviceIP );
            Assert.Equal( "MFP-B", found.DeviceName );
            Assert.Equal( "Lab printer", found.DeviceDescription );
        }

        // A GetResponse to the request with an OCTET STRING of the given declared length.
        private static byte[] Reply( byte[] request, String name, int length )
        {
            // 40 bytes of header and string prefix plus the name; bytes 0 to 37 come from the
            // request.
            byte[] reply = new byte[40 + name.Length];
            Array.Copy( request, reply, 38 );
            // Each copied byte at these offsets is raised by the name's length, by 5 for MFP-B.
            foreach ( int i in new int[] { 1, 14, 25, 27 } )
                reply[i] += (byte)name.Length;
            // 0xa2 marks the PDU as a GetResponse in place of the request's tag.
            reply[13] = 0xa2;
            reply[38] = 0x04;
            // The declared length is set apart from the name, so a reply can claim 5 bytes while
            // carrying 4 or 6.
            reply[39] = (byte)length;
            Encoding.ASCII.GetBytes( name ).CopyTo( reply, 40 );
            return reply;
        }
    }
}
