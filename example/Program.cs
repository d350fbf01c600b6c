/*
 * Reads target names and an optional broadcast address from the command line into an MFPSearcher.
 * It then prints each device found and blocks the main thread until the search reports completion.
 * It returns 0 then, or 1 when argument handling raises an ArgumentException.
 */
using System;
using System.Net;
using System.Threading;
using Cylarel.Solution.Network;

namespace Cylarel.Solution.Network.Example
{
    /// <summary>
    /// Searches for the given system names: [--address IP] NAME=DESCRIPTION...
    /// </summary>
    public static class Program
    {
        public static int Main( String[] args )
        {
            MFPSearcher searcher = new MFPSearcher();
            ManualResetEvent completed = new ManualResetEvent( false );

            try
            {
                for ( int i = 0; i < args.Length; i++ )
                {
                    // A trailing --address with no value fails the bounds check, so it is added as
                    // a target named --address with an empty description.
                    if ( args[i] == "--address" && i + 1 < args.Length )
                    {
                        searcher.BroadcastAddress = IPAddress.Parse( args[++i] );
                        continue;
                    }

                    // Splits at the first '=' only, so NAME=a=b keeps a=b as the description.
                    String[] target = args[i].Split( '=', 2 );
                    searcher.AddTarget( target[0], target.Length > 1 ? target[1] : "" );
                }
            }
            catch ( ArgumentException e )
            {
                Console.Error.WriteLine( e.Message );
                return 1;
            }

            searcher.OnFound += delegate( FoundEventArg e )
            {
                Console.WriteLine( "Found {0} {1} \"{2}\"", e.DeviceIP, e.DeviceName, e.DeviceDescription );
            };
            searcher.OnCompleted += delegate()
            {
                Console.WriteLine( "Search completed" );
                completed.Set();
            };

            searcher.Start();
            // Blocks until OnCompleted sets the event; if that event is never raised, Main never
            // returns.
            completed.WaitOne();
            return 0;
        }
    }
}
