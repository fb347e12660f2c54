using CalvaBex.Common;
using System;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;

namespace CalvaBex.Host
{
    /// <summary>
    /// Opts in to session-change and shutdown notifications, which drive OnSessionChange and
    /// OnShutdown.
    /// </summary>
    public class RPCPerfServProxyService : ServiceBase
    {
        private HostManager hostManager;
        private Timer brokerTimer;
        private bool isStopping;

        public RPCPerfServProxyService()
        {
            ServiceName = "RPCPerfServProxy";
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                LogWriter.Info("Service starting, version " + ApplicationUtils.GetProductVersion());
                hostManager = new HostManager();
                hostManager.ConnectionData = StorageFactory.DefaultStorage.GetRegistrationData();
                ProxyServerManager.Instance.UpdateProxyServers();
                hostManager.StartAccessLogChecking();

                // The host loop runs on a background thread so OnStart can return. Being a
                // background thread, it does not keep the process alive on its own.
                new Thread(RunHost) { IsBackground = true }.Start();
                // Broker check runs every 10 s, with the first run after 10 s.
                brokerTimer = new Timer(OnBrokerTimer, null, 10000, 10000);
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnStart: " + ex.Message);
                // Rethrown so the service fails to start instead of running without a usable host
                // manager.
                throw;
            }
        }

        private void RunHost()
        {
            // LaunchRpcAppsOnRestart runs only after the first successful registration, not on
            // later reconnects.
            bool launchedOnRestart = false;
            while (!isStopping)
            {
                try
                {
                    if (hostManager.RegisterHost())
                    {
                        if (!launchedOnRestart)
                        {
                            launchedOnRestart = true;
                            hostManager.LaunchRpcAppsOnRestart();
                        }

                        // Receives until ReceiveOnce returns false or a stop begins, then falls
                        // through to the reconnect delay.
                        while (!isStopping && hostManager.ReceiveOnce().Result)
                        {
                        }
                    }

                    // An invalid token ends this thread for good. The service keeps running
                    // without a broker connection.
                    if (hostManager.IsInvalidToken())
                    {
                        LogWriter.Error("Invalid token, the host will not reconnect");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Exception in RunHost: " + ex.Message);
                }

                if (!isStopping)
                {
                    LogWriter.Info("Reconnecting to the broker in 5 seconds");
                    // 5 s pause before each reconnect attempt, including after an exception.
                    Thread.Sleep(5000);
                }
            }
        }

        private void OnBrokerTimer(object state)
        {
            try
            {
                hostManager.CheckAndFetchPublicIPAddress();
                if (hostManager.Connected && !hostManager.IsBrokerResponding())
                {
                    LogWriter.Warning("Broker is not responding, closing the websocket");
                    // The wait is capped at 5 s so a stuck unregister cannot block the timer
                    // callback indefinitely.
                    hostManager.UnRegisterHost().Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnBrokerTimer: " + ex.Message);
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            hostManager.NetworkAvailabilityChanged(e.IsAvailable);
        }

        protected override void OnStop()
        {
            try
            {
                // Set first so RunHost stops reconnecting while teardown runs.
                isStopping = true;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                brokerTimer?.Dispose();
                hostManager.CloseAllAppBeforeExit();
                hostManager.CloseAllRpcApps();
                hostManager.UnRegisterHost().Wait(TimeSpan.FromSeconds(5));
                hostManager.Dispose();
                LogWriter.Info("Service stopped");
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnStop: " + ex.Message);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                int sessionId = changeDescription.SessionId;
                LogWriter.Info("Session change: " + changeDescription.Reason + ", session id: " + sessionId);
                // Logon and connect record the new active session and close codecs started in
                // other sessions. Disconnects only record the session id.
                switch (changeDescription.Reason)
                {
                    case SessionChangeReason.SessionLogon:
                    case SessionChangeReason.ConsoleConnect:
                    case SessionChangeReason.RemoteConnect:
                        hostManager.SetCurrentSessionId(sessionId);
                        hostManager.CloseRpcAppsIfNotActiveSession(sessionId);
                        break;

                    case SessionChangeReason.ConsoleDisconnect:
                    case SessionChangeReason.RemoteDisconnect:
                        hostManager.SetLastDisconnectedSessionId(sessionId);
                        break;

                    case SessionChangeReason.SessionLogoff:
                        hostManager.SetLastDisconnectedSessionId(sessionId);
                        hostManager.ProcessAccessLogOnSessionLogout();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnSessionChange: " + ex.Message);
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                // OnStop is not run on system shutdown, so only the access log data is saved here.
                hostManager.SetAccessLogDataOnLogoff();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in OnShutdown: " + ex.Message);
            }
        }
    }
}
