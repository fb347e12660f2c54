/*
 * Tracks which relay proxy server each machine uses. Candidates come from three sources: a
 * preferred relay read from storage, a stored list of up to five nearest servers, and a built-in
 * default list that UpdateProxyServers pings and sorts. Each machine's choice lives in
 * ActiveProxyServers under its id, along with its position (1–5) in the nearest-server list.
 * GetNearestProxyServer(machineId) makes the first assignment, and GetCurrentProxyPosition,
 * GetNextNearestProxyServer and SetNextNearestProxyServer let a caller move the machine on to the
 * next stored server. A single shared Instance holds all of this state for every caller.
 */
using CalvaBex.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace CalvaBex.Host
{
    public class ProxyServerManager
    {
        /// <summary>
        /// Created eagerly with the type, so Instance never returns null and every caller shares
        /// the same default list and per-machine map.
        /// </summary>
        private static ProxyServerManager singletonInstance = new ProxyServerManager();
        /// <summary>
        /// Filled only by UpdateProxyServers; until that runs the list is empty and
        /// GetNearestProxyServer has no default fallback.
        /// </summary>
        public List<ProxyServerModel> DefaultProxyServers = new List<ProxyServerModel>();
        private Ping pingService = new Ping();
        /// <summary>
        /// Maps a machine id to its current position in the stored nearest-server list (1 = Server1
        /// up to 5 = Server5) and the model built for that server.
        /// </summary>
        private Dictionary<string, Tuple<int, ProxyServerModel>> ActiveProxyServers = new Dictionary<string, Tuple<int, ProxyServerModel>>();
        public static ProxyServerManager Instance
        {
            get
            {
                return singletonInstance;
            }
        }

        private ProxyServerManager() { }

        /// <summary>
        /// Rebuilds the default list, pings each entry, then sorts with ProxyServerModel's default
        /// comparer so GetNearestProxyServer can fall back to index 0. Any exception is logged, and
        /// the list keeps whatever state it had reached.
        /// </summary>
        public void UpdateProxyServers()
        {
            try
            {
                DefaultProxyServers = ParseServerData();
                LogWriter.Debug("First default server is : " + DefaultProxyServers[0].Name);
                SetResponseTime(DefaultProxyServers);
                DefaultProxyServers.Sort();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in UpdateProxyServers: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks a server in priority order. A preferred relay from storage comes first and is
        /// returned without SSL and with zero response time; then Server1 of the stored nearest
        /// list; then the first default entry. Returns null when none is available or a storage
        /// call throws.
        /// </summary>
        public ProxyServerModel GetNearestProxyServer()
        {
            try
            {
                string prefferedRelayServer = StorageFactory.DefaultStorage.PrefferedRelayServer();
                if (!string.IsNullOrEmpty(prefferedRelayServer))
                {
                    return new ProxyServerModel { Domain = prefferedRelayServer, UseSSL = false, ResponseTime = 0 };
                }

                ProxyServerDetail nearestServer = GetNearestServer();
                if (nearestServer != null)
                {
                    return new ProxyServerModel { Domain = nearestServer.Url, UseSSL = true, ResponseTime = nearestServer.Latency };
                }
                else if (DefaultProxyServers.Count > 0)
                {
                    return new ProxyServerModel { Domain = DefaultProxyServers[0].Domain, UseSSL = true, ResponseTime = DefaultProxyServers[0].ResponseTime };
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetNearestProxyServer: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Only the first stored nearest server is used here; the others are reached through
        /// GetNextNearestProxyServer.
        /// </summary>
        private ProxyServerDetail GetNearestServer()
        {
            ProxyServers proxyServers = StorageFactory.DefaultStorage.NearestServers();
            if (proxyServers != null)
            {
                return proxyServers.Server1;
            }
            return null;
        }

        /// <summary>
        /// Updates the passed models in place with one blocking ping per server, so each
        /// unreachable entry can add about a second.
        /// </summary>
        private void SetResponseTime(List<ProxyServerModel> proxyServers)
        {
            foreach (ProxyServerModel server in proxyServers)
            {
                server.ResponseTime = GetPingTime(server.Domain);
            }
        }

        private List<ProxyServerModel> ParseServerData()
        {
            return new List<ProxyServerModel> {
                new ProxyServerModel() { Name = "california", Domain = "california.calvabex.com", IP = string.Empty, UseSSL = true },
                new ProxyServerModel() { Name = "asia", Domain = "asia.calvabex.com", IP = string.Empty, UseSSL = true }
            };
        }

        /// <summary>
        /// Waits up to 1000 ms. Any non-success status or exception yields long.MaxValue, so
        /// unreachable servers carry the largest possible time.
        /// </summary>
        private long GetPingTime(string server)
        {
            try
            {
                PingReply pingReply = pingService.Send(server, 1000);

                if (pingReply != null && pingReply.Status == IPStatus.Success)
                {
                    return pingReply.RoundtripTime;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetPingTime - " + server + ": " + ex.Message);
            }

            return long.MaxValue;
        }

        /// <summary>
        /// Steps from position n to n+1; for example, 2 gives (3, Server3). Positions outside 1–4,
        /// including 5 and the -1 from GetCurrentProxyPosition, leave the result null, as does
        /// missing storage data. The detail inside the tuple can itself be null if storage holds
        /// nothing for that slot.
        /// </summary>
        public Tuple<int, ProxyServerDetail> GetNextNearestProxyServer(int currentProxyPosition)
        {
            Tuple<int, ProxyServerDetail> serverInfo = null;
            ProxyServers proxyServers = StorageFactory.DefaultStorage.NearestServers();

            if (proxyServers != null)
            {
                switch (currentProxyPosition)
                {
                    case 1:
                        serverInfo = new Tuple<int, ProxyServerDetail>(2, proxyServers.Server2);
                        break;
                    case 2:
                        serverInfo = new Tuple<int, ProxyServerDetail>(3, proxyServers.Server3);
                        break;
                    case 3:
                        serverInfo = new Tuple<int, ProxyServerDetail>(4, proxyServers.Server4);
                        break;
                    case 4:
                        serverInfo = new Tuple<int, ProxyServerDetail>(5, proxyServers.Server5);
                        break;
                }
                LogWriter.Info("New active proxy server is " + serverInfo);
            }
            return serverInfo;
        }

        /// <summary>
        /// A machine keeps its first assigned server until it is replaced or removed. A new
        /// assignment is recorded at position 1, even when the model came from the preferred relay
        /// or the default list rather than Server1.
        /// </summary>
        public ProxyServerModel GetNearestProxyServer(string machineId)
        {
            ProxyServerModel proxyServer = GetActiveProxyServer(machineId);
            if (proxyServer != null)
            {
                return proxyServer;
            }

            proxyServer = GetNearestProxyServer();
            if (proxyServer != null)
            {
                ActiveProxyServers.Add(machineId, new Tuple<int, ProxyServerModel>(1, proxyServer));
            }

            return proxyServer;
        }

        private ProxyServerModel GetActiveProxyServer(string machineId)
        {
            var result = ActiveProxyServers.Where(x => x.Key == machineId);
            if (result != null && result.Any())
            {
                return result.First().Value.Item2;
            }

            return null;
        }

        /// <summary>
        /// Returns -1 for a machine with no assigned server.
        /// </summary>
        public int GetCurrentProxyPosition(string machineId)
        {
            var result = ActiveProxyServers.Where(x => x.Key == machineId);
            if (result != null && result.Any())
            {
                int proxyPosition = result.First().Value.Item1;

                LogWriter.Info("Current proxy position is: " + proxyPosition);

                return proxyPosition;
            }

            return -1;
        }

        /// <summary>
        /// Remove followed by Add replaces any existing entry without a duplicate-key error. Both
        /// the tuple and its detail must be non-null, and the stored model always uses SSL.
        /// </summary>
        public void SetNextNearestProxyServer(string machineId, Tuple<int, ProxyServerDetail> server)
        {
            ActiveProxyServers.Remove(machineId);
            ActiveProxyServers.Add(machineId, new Tuple<int, ProxyServerModel>(server.Item1, new ProxyServerModel() { Domain = server.Item2.Url, UseSSL = true, ResponseTime = server.Item2.Latency }));
        }

        /// <summary>
        /// Removing an unknown id does nothing; a null id throws inside the try and is only logged.
        /// </summary>
        public void RemoveActiveProxyServer(string machineId)
        {
            try
            {
                ActiveProxyServers.Remove(machineId);
                LogWriter.Info("Removed active proxy Server for the machine: " + machineId);
            }
            catch
            {
                LogWriter.Error("Exception in active proxy server remove");
            }
        }

        /// <summary>
        /// Reads the "machineId" parameter, defaulting to an empty string, and clears that
        /// machine's assignment; any failure is silently ignored.
        /// </summary>
        public void ResetActiveProxyServer(ReceiveMessageModel receiveData)
        {
            try
            {
                string viewer = ReceiveMessageModel.GetStringParam(receiveData.getParams(), "machineId", "");
                RemoveActiveProxyServer(viewer);
            }
            catch { }
        }
    }
}
