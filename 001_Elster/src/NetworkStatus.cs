/*
 * Reports whether a usable network connection exists and raises AvailabilityChanged when that
 * answer flips. The value is computed once in the static constructor and then cached. The system
 * NetworkChange events are hooked only while at least one subscriber is attached. Each system
 * event re-runs the interface check through SignalAvailabilityChange, which updates the cache and
 * notifies subscribers only when the result differs from the cached one.
 */
using System;
using System.Net.NetworkInformation;

namespace Renlarex.Shared.Elster
{
    public static class NetworkStatus
    {
        /// <summary>
        /// Cached result of IsNetworkAvailable. It is refreshed only from NetworkChange callbacks,
        /// so with no subscribers it keeps the value computed at type initialisation.
        /// </summary>
        private static bool isAvailable;
        /// <summary>
        /// Backing multicast delegate of the custom event. Null means there are no subscribers and,
        /// by the add/remove logic, no system event hooks either.
        /// </summary>
        private static NetworkStatusChangedHandler handler;

        static NetworkStatus()
        {
            isAvailable = IsNetworkAvailable();
        }

        public static event NetworkStatusChangedHandler AvailabilityChanged
        {
            // Synchronized on a static accessor locks on the type, so the null check, the hooking
            // and the delegate combine in add and remove cannot interleave between threads.
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            add
            {
                // Only the first subscriber hooks the system events, so each event is attached
                // once however many handlers are added.
                if( handler == null )
                {
                    NetworkChange.NetworkAvailabilityChanged
                        += new NetworkAvailabilityChangedEventHandler( DoNetworkAvailabilityChanged );
                    NetworkChange.NetworkAddressChanged
                        += new NetworkAddressChangedEventHandler( DoNetworkAddressChanged );
                }
                handler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            remove
            {
                handler -= value;
                // Unhooking uses fresh delegate instances, which works because delegates with the
                // same target and method compare equal.
                if( handler == null )
                {
                    NetworkChange.NetworkAvailabilityChanged
                        -= new NetworkAvailabilityChangedEventHandler( DoNetworkAvailabilityChanged );
                    NetworkChange.NetworkAddressChanged
                        -= new NetworkAddressChangedEventHandler( DoNetworkAddressChanged );
                }
            }
        }

        /// <summary>
        /// Returns the cached flag without checking the interfaces again.
        /// </summary>
        public static bool IsAvailable
        {
            get { return isAvailable; }
        }

        /// <summary>
        /// An interface counts only if it is Up, is neither tunnel nor loopback, has no
        /// case-sensitive "Virtual" in its description, and shows IPv4 bytes both received and sent
        /// above zero. For example, a wired adapter that is Up but has 0 bytes sent yields false.
        /// Any exception while querying also gives false.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            TraceLog.Debug("IsNetworkAvailable( Start )");
            bool available = false;

            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    NetworkInterface[] face = NetworkInterface.GetAllNetworkInterfaces();

                    if (face != null)
                    {
                        // The loop keeps going after a match, but once available is true no later
                        // interface can set it back to false.
                        foreach (NetworkInterface n in face)
                        {
                            if (n.OperationalStatus != OperationalStatus.Up)
                                continue;

                            TraceLog.Debug("face.OperationalStatus == OperationalStatus.Up");

                            // weitere unsinnige Schnitstellen rausfiltern (Virtual PC) Keine Netzwerkverbindung solange Virtuelle Umgebung aktiv ist
                            if (n != null &&
                                n.Description != null)
                            {
                                TraceLog.Debug("IPv4InterfaceStatistics 1");
                                if (n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                    && !n.Description.Contains("Virtual"))
                                {
                                    TraceLog.Debug("IPv4InterfaceStatistics 2");

                                    // nur Local Area Connection mit Netzwerkumsatz zählt
                                    IPv4InterfaceStatistics statistics = n.GetIPv4Statistics();

                                    if (statistics != null)
                                    {
                                        TraceLog.Debug("IPv4InterfaceStatistics 3");
                                        TraceLog.Debug(String.Format("IPv4InterfaceStatistics: statistics.BytesReceived: {0},\r\nstatistics.BytesSent: {1}", statistics.BytesReceived.ToString(), statistics.BytesSent.ToString()));
                                        TraceLog.Debug("IPv4InterfaceStatistics 4");
                                        if (statistics.BytesReceived > 0 &&
                                            statistics.BytesSent > 0)
                                        {
                                            TraceLog.Debug("IPv4InterfaceStatistics 5");
                                            TraceLog.Debug("IsNetworkAvailable( Ende )-> return true");
                                            available = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                TraceLog.Debug("IPv4InterfaceStatistics 6: (face == null) oder (face.Description == null)");
                            }
                        }
                    }
                }
                else
                {
                    TraceLog.Debug("NetworkInterface.GetIsNetworkAvailable()-> false");
                }
            }
            catch (Exception ex)
            {
                CommonMethods hCommonMethdos = new CommonMethods();
                TraceLog.Debug(String.Format("IsNetworkAvailable()->Exception: {0}",hCommonMethdos.GetExceptionMessage(ex).ToString()));
                available = false;
            }
            TraceLog.Debug(String.Format("IsNetworkAvailable( Ende )-> return: {0}", available));
            return available;
        }

        private static void DoNetworkAddressChanged(object sender, EventArgs e)
        {
            SignalAvailabilityChange(sender);
        }

        private static void DoNetworkAvailabilityChanged(
            object sender, NetworkAvailabilityEventArgs e
        )
        {
            SignalAvailabilityChange(sender);
        }

        private static void SignalAvailabilityChange(object sender)
        {
            // Runs on the thread that raises the NetworkChange event. Example: with the cache at
            // false and a recomputed true, the cache becomes true and handlers get IsAvailable
            // true. A later address change that again yields true raises nothing.
            bool change = IsNetworkAvailable();
            if (change != isAvailable)
            {
                isAvailable = change;
                if (handler != null)
                    handler(sender, new NetworkStatusChangedArgs(isAvailable));
            }
        }
    }

    /// <summary>
    /// Carries the newly computed availability to AvailabilityChanged subscribers. The value is
    /// fixed at construction.
    /// </summary>
    public class NetworkStatusChangedArgs : EventArgs
    {
        private bool isAvailable;

        public NetworkStatusChangedArgs(bool isAvailable)
        {
            this.isAvailable = isAvailable;
        }

        public bool IsAvailable
        {
            get { return isAvailable; }
        }
    }
}
