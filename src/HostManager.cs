using CalvaBex.Common;
using CalvaBex.WebSockets;
using CalvaBexSuite.Model;
using CalvaBexSuite.Service;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace CalvaBex.Host
{
    /// <summary>
    /// Holds the host's broker websocket and dispatches broker commands to codec, chat and file
    /// transfer launches. It also tracks session keys and authentication lockouts, and reports host
    /// status.
    /// </summary>
    public class HostManager
    {
        private WebSocketManager commManager = new WebSocketManager();
        private RpcAppConnect rpcAppConnector = new RpcAppConnect();
        private RpcAppChatConnect rpcAppChatConnector = new RpcAppChatConnect();
        private RpcAppFTUConnect rpcAppFTUConnector = new RpcAppFTUConnect();
        private NamedPipe namedPipe = new NamedPipe();
        private AccessNotifierPipe accessNotifierPipe = new AccessNotifierPipe();
        private StickyNotesUtils stickyNotesUtils = new StickyNotesUtils();
        private FileTransferLogUtil fileTransferLogUtil = new FileTransferLogUtil();
        private RequestPermissionUtil permissionUtil = new RequestPermissionUtil();
        private WhiteboardUtil whiteboardUtil = new WhiteboardUtil();

        private CalvaBexSessionLog rpcSessionLog = new CalvaBexSessionLog();
        private DateTime timerConnection = DateTime.Now;
        private bool isNetworkAvailable = true;
        private readonly object codecLock = new object();
        private readonly object ftuLock = new object();
        private readonly object insessionLock = new object();
        /// <summary>
        /// The last host_status sent; UpdateHostStatus skips a repeat.
        /// </summary>
        private string inSessionStatus = string.Empty;

        public RegistrationData ConnectionData { get; set; }
        public RegistrationData ConnectionDataPrevious { get; set; }
        public event Action OnWebSocketClosed;

        public bool Connected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }

        /// <summary>
        /// Starts at construction time, so CheckAndFetchPublicIPAddress waits 60 s before its first
        /// fetch.
        /// </summary>
        private DateTime PublicIPLastFetched = DateTime.Now;
        private string HostMachineIDPrefix = "PH_";

        private string HostPublicIPAddress;

        /// <summary>
        /// Holds one "&lt;machineId&gt;.txt" per launched codec, containing its start message. It
        /// is read to relaunch after a restart and on proxy failover, and removed on a normal exit.
        /// </summary>
        private string startParamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RpcAppDef.GetProductName(), "StartParams");
        private string whiteboardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RpcAppDef.GetProductName(), "Whiteboard");
        private string RemotedataStatusPrevious;
        private bool isConnected;
        private bool isShowAccessDetails;


        private string host_name = Environment.MachineName;

        private bool isAppExit;
        /// <summary>
        /// Placeholders: {0} broker, {1} user name, {2} "PH_" plus machine id, {3} host_os, {4}
        /// host_name, {5} host_status, {6} token, {7} product version, {8} OS version. RegisterHost
        /// URL-encodes only {8}.
        /// </summary>
        private const string hostConnectUrl = "{0}/proxy/remotehosts?username={1}&action=connect&conn_type=PH&gzip_output=yes&machine_id={2}&host_os={3}&host_name={4}&host_status={5}&token={6}&p_version={7}&p_os_version={8}";

        private const string host_status = "1";
        private const string host_os = "1";

        /// <summary>
        /// Matched against the error desc exactly and case-sensitively, and only for error code
        /// 406.
        /// </summary>
        private List<string> NoRetryErrorList = new List<string> { "parameter 'token' too long", "invalid token", "required param 'token' not passed", "parameter 'proxy_topic' too short", "proxy topic mismatch" };

        private int? lastActiveSessionId = null;
        private int? lastDisconnectedSessionId = null;

        /// <summary>
        /// Set on every parsed message and cleared only by a no-retry 406 error; read through
        /// IsReconnectNeeded.
        /// </summary>
        private bool bReconnect = false;

        private bool bInvalidToken = false;
        private PrintingUtility printingUtility;
        private Dictionary<string, string> Sessionlist;

        /// <summary>
        /// Every handler subscribed here is removed in Dispose, and the two lists must stay in
        /// step.
        /// </summary>
        public HostManager()
        {
            commManager.OnClosed += CommManager_OnClosed;
            commManager.OnWebSocketClosed += CommManager_OnWebSocketClosed;

            rpcAppConnector.OnProcessExit += RpcAppConnector_OnProcessExit;
            rpcAppConnector.CodecStartNotify += OnCodecStartNotified;

            namedPipe.PipeNotify += OnPipeNotified;
            accessNotifierPipe.PipeNotify += OnAccessPipeNotified;
            accessNotifierPipe.WhiteboardPipeNotify += OnWhiteboardPipeNotified;
            accessNotifierPipe.ChatPipeNotify += OnChatPipeNotified;

            whiteboardUtil.WhiteboardClosed += OnWhiteBoardClosed;
            fileTransferLogUtil.FileTransferLogRead += UpdateFileTransferAsync;
            permissionUtil.RequestPermissionCompleted += OnRequestPermissionCompleted;
            rpcSessionLog.StartEndApiCallNotify += StartEndApiCall;
            OnStarting();
        }

        private void OnStarting()
        {
            accessNotifierPipe.CloseIfAppRunning();
            // Maps a machine id to the session key last sent to its viewer. A match lets a
            // reconnect skip authentication and the permission prompt.
            Sessionlist = new Dictionary<string, string>();
            SetShowAccessDetails(StorageFactory.DefaultStorage.GetShowAccessDetailsFeature());
            printingUtility = new PrintingUtility();
        }

        /// <summary>
        /// True while the last ping is at most 30 s old: 30.0 s passes, 30.5 s does not.
        /// </summary>
        public bool IsBrokerResponding()
        {
            double secondsSinceLastPing = (DateTime.Now - commManager.LastPingTime).TotalSeconds;
            return secondsSinceLastPing <= 30;
        }


        /// <summary>
        /// Every helper gets the same Windows session id; a new helper that targets a session must
        /// be added here.
        /// </summary>
        public void SetCurrentSessionId(int id)
        {
            lastActiveSessionId = id;
            accessNotifierPipe.SetCurrentSessionId(id);
            stickyNotesUtils.SetCurrentSessionId(id);
            permissionUtil.SetCurrentSessionId(id);
            rpcAppChatConnector.SetCurrentSessionId(id);
            rpcAppFTUConnector.SetCurrentSessionId(id);
            whiteboardUtil.SetCurrentSessionId(id);
        }

        public void SetLastDisconnectedSessionId(int id)
        {
            lastDisconnectedSessionId = id;
        }

        /// <summary>
        /// An abnormal exit relaunches on a separate thread, so the exit event is not held by
        /// startHostApp, which sleeps a second after each failed try. A normal exit runs the codec
        /// close path. It then drops the saved start params so the codec is not relaunched after a
        /// restart, removes the whiteboard file, and removes the printer when no remaining pipe has
        /// printing on.
        /// </summary>
        private void RpcAppConnector_OnProcessExit(ProcessItem processItem)
        {
            if (processItem == null)
            {
                return;
            }

            if (!processItem.IsNormalExit)
            {
                LogWriter.Debug("Host Exited Abnormally");
                Thread restart = new Thread(() =>
                {
                    LogWriter.Debug("Restart Codec Thread - Starts");
                    try
                    {
                        LogWriter.Info("Restarting host from process exit");

                        int? activeSessionId = processItem.SessionStarted;

                        // When the codec's session is the one last reported disconnected, the
                        // relaunch targets the current console session, or lastActiveSessionId
                        // when the console id is 0xFFFF_FFFF.
                        if (lastDisconnectedSessionId != null && lastDisconnectedSessionId == processItem.SessionStarted)
                        {
                            LogWriter.Info("Session from process is gone, so resetting.");
                            var currentSessionId = WindowsSessionHelper.GetCurrentConsoleSessionId();
                            int? currentAppSessionId = (currentSessionId == 0xFFFF_FFFF) ? lastActiveSessionId : (int?)currentSessionId;
                            LogWriter.Debug("Current app session id:" + currentAppSessionId);
                            activeSessionId = currentAppSessionId;
                        }

                        startHostApp(processItem.StartParam, activeSessionId);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception in Restart Codec Thread: " + ex.Message);
                    }
                    LogWriter.Debug("Restart Codec Thread - Ends");
                });
                restart.Start();
            }
            else
            {
                LogWriter.Debug("Rpc App Exited Normally : Machine Id - " + processItem.StartParam.MachineId);
                ProcessCodecClosefromExitEvent(processItem.StartParam.MachineId);

                try
                {
                    // Path.GetFileName keeps only the last segment of the machine id, so "a\b"
                    // maps to "b.txt" inside startParamPath. SaveStartParams and OnProxyServerFail
                    // build the same name, and all three must stay in step. File.Delete does not
                    // throw for a missing file.
                    File.Delete(startParamPath + "\\" + Path.GetFileName(processItem.StartParam.MachineId) + ".txt");
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Failed to delete Start Parameter data : Machine Id - " + processItem.StartParam.MachineId + ", Error - " + ex.Message);
                }
                deleteWhiteboardFile(processItem.StartParam.MachineId);
                checkforPrinterUninstall();
            }
        }

        private void CommManager_OnClosed()
        {
            isConnected = false;
        }

        private void CommManager_OnWebSocketClosed()
        {
            try
            {
                LogWriter.Debug("CommManager_OnWebSocketClosed");
                isConnected = false;
                OnWebSocketClosed?.Invoke();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CommManager_OnWebSocketClosed: " + ex.Message);
            }
        }

        /// <summary>
        /// The connect attempt is capped at 30 s; on timeout the host counts as not connected. The
        /// session id is set even when connecting fails, so later launches have a target session.
        /// Returns the final isConnected.
        /// </summary>
        public bool RegisterHost()
        {
            string host_registration_url;
            LogWriter.Debug("HostManager::RegisterHost - Start");
            try
            {
                host_registration_url = string.Format(hostConnectUrl,
                    ConnectionData.BrokerServer,
                    ConnectionData.UserName,
                    HostMachineIDPrefix + ConnectionData.MachineID,
                    host_os,
                    host_name,
                    host_status,
                    ConnectionData.Token,
                    ApplicationUtils.GetProductVersion(),
                    HttpUtility.UrlEncode(SystemUtils.GetOSVersion())
                    );

                string tokenValue = ConnectionData.Token;
                // string.Replace throws ArgumentException for an empty old value, hence the
                // empty-token check before masking.
                LogWriter.Info("Registering host with url: " + (string.IsNullOrEmpty(tokenValue) ? host_registration_url : host_registration_url.Replace(tokenValue, "****")));
                Task<bool> connectTask = Task.Run(() => commManager.ConnectAsync(host_registration_url));

                if (connectTask.Wait(TimeSpan.FromSeconds(30)))
                {
                    isConnected = connectTask.Result;
                }
                else
                {
                    isConnected = false;
                }
                LogWriter.Info("Completed web socket connection flow with result: " + isConnected);
                if (isConnected)
                {
                    bInvalidToken = false;
                    LogWriter.Info("Host connected!!");
                    LogWriter.Info("Starting public ip address fetching");
                    StartPublicIPAddressThread();
                }

                if (lastActiveSessionId == null)
                {
                    SetCurrentSessionId(ProcessAsUser.GetActiveWinLogonSessionId());
                    LogWriter.Info("Inital session id set to:" + lastActiveSessionId);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error in RegisterHost:" + ex.Message);
                isConnected = false;
            }

            if (!isConnected)
            {
                try
                {
                    var cancellationToken = commManager.GetCancellationToken();
                    commManager.ClearCancellationToken();
                    cancellationToken.Cancel();
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Error in RegisterHost CancellationToken cancel: " + ex.Message);
                }

                try
                {
                    LogWriter.Error("Error registering host. Check the URL");
                    LogWriter.Info("Calling UpdateHostRemoteDataStatus Api");
                    UpdateHostRemoteDataStatus("2");
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Error in RegisterHost UpdateHostRemoteDataStatus api call: " + ex.Message);
                }
            }

            LogWriter.Debug("HostManager::RegisterHost - End");
            return isConnected;
        }

        /// <summary>
        /// Always returns true; close failures are only logged.
        /// </summary>
        public async Task<bool> UnRegisterHost()
        {
            try
            {
                if (isConnected)
                {
                    LogWriter.Info("UnRegistering host. Websocket closing");
                    await commManager.CloseAsync();
                }
                else
                {
                    LogWriter.Info("Websocket not connected. Skipping websocket closing");
                }

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in unregistering host: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns false only for a 406 error message. Malformed JSON, unknown commands and other
        /// errors are logged or ignored, and the method returns true. bReconnect is set first, so
        /// any message re-enables reconnecting unless a no-retry error clears it below. Handlers
        /// run on the thread pool so the receive loop is not held; getHostFeatures is the only one
        /// awaited inline.
        /// </summary>
        private async Task<bool> ParseMessage(string response)
        {
            try
            {
                bReconnect = true;
                var viewerData = Newtonsoft.Json.JsonConvert.DeserializeObject<ReceiveMessageModel>(response);
                if (viewerData != null && viewerData.isValid())
                {
                    string command = viewerData.getCommand();

                    if (!string.IsNullOrEmpty(command))
                    {
                        LogWriter.Info(command + " command received from machine id: " + viewerData.from_machine_id + " ,Message: " + response);
                        switch (command)
                        {
                            case "startHost":
                                Task.Run(() =>
                                {
                                    timerConnection = DateTime.Now;
                                    // The active proxy for the viewer is reset before
                                    // ProcessStartHost looks up the nearest proxy.
                                    ProxyServerManager.Instance.ResetActiveProxyServer(viewerData);
                                    ProcessStartHost(viewerData);
                                });
                                break;

                            case "startChatServer":
                                Task.Run(() =>
                                {
                                    ProcessStartChat(viewerData);
                                });
                                break;

                            case "startFTUServer":
                                Task.Run(() =>
                                {
                                    ProcessStartFTU(viewerData);
                                });
                                break;

                            case "restartHost":
                                Task.Run(() =>
                                {
                                    RestartHost(viewerData);
                                });
                                break;

                            case "getHostFeatures":
                                await ProcessHostFeatures(viewerData);
                                break;

                            case "hostDetailUpdate":
                                Task.Run(() =>
                                {
                                    parseReceiveData(viewerData);
                                });
                                break;

                            case "closeFTUServer":
                                Task.Run(() =>
                                {
                                    CloseFTUServer(viewerData);
                                });
                                break;

                            case "codecHostExit":
                                Task.Run(() =>
                                {
                                    ProcessCodecHostExit(viewerData);
                                });
                                break;

                            case "uploadHostLog":
                                Task.Run(() =>
                                {
                                    UploadHostLog(viewerData);
                                });
                                break;

                            case "userWebSettingChange":
                                Task.Run(() =>
                                {
                                    processUserWebSettingChange(viewerData);
                                });
                                break;

                        }
                    }

                    return true;
                }
                else
                {
                    if (!ErrorMessageProcessing(response))
                    {
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ParseMessage : " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Acts only on a non-blank enableRemotePrint.
        /// </summary>
        private void processUserWebSettingChange(ReceiveMessageModel receiveData)
        {
            try
            {
                LogWriter.Debug("process user web setting change");
                Dictionary<string, string> startParams = receiveData.getParams();
                string enableRemotePrint = ReceiveMessageModel.GetStringParam(startParams, "enableRemotePrint", "");
                if (!string.IsNullOrWhiteSpace(enableRemotePrint))
                {
                    OnRemotePrintNotified(enableRemotePrint, receiveData.from_machine_id);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in processing user web setting change : " + ex.Message);
            }
        }

        private void parseReceiveData(ReceiveMessageModel receiveData)
        {
            Dictionary<string, string> startParams = receiveData.getParams();
            string viewerIp = ReceiveMessageModel.GetStringParam(startParams, "viewerIp", "");
            string viewerSessionTime = ReceiveMessageModel.GetStringParam(startParams, "viewerLastSessionTime", "");
            UpdateHostSessionLogDetails(ToHostUpdateStatus(viewerIp, viewerSessionTime, string.Empty, (int)HostUpdateStatusMode.ViewerDetails));
        }

        /// <summary>
        /// A 406 marks the host disconnected and returns false. A desc in NoRetryErrorList also
        /// stops reconnecting and flags the token as invalid. Any other error is only logged.
        /// </summary>
        private bool ErrorMessageProcessing(string response)
        {
            var errorData = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorMessageModel>(response);
            if (errorData != null && errorData.isValid())
            {
                LogWriter.Error("Error Message Received - Error Code : " + errorData.error_code + " Description : " + errorData.desc);
                if (errorData.isError() && errorData.error_code == "406")
                {
                    isConnected = false;

                    if (NoRetryErrorList.Contains(errorData.desc))
                    {
                        bReconnect = false;
                        bInvalidToken = true;
                    }

                    return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// The abort event is set only when a pipe exists for the machine id; the permission flow
        /// is stopped either way.
        /// </summary>
        private void ProcessCodecHostExit(ReceiveMessageModel receiveData)
        {
            try
            {
                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");

                if (namedPipe.Any(machineId))
                {
                    setCodecAbortEvent(machineId);
                }
                permissionUtil.StopPermissionflow(machineId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessCodecHostExit: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the fields for the given mode are filled. RemotedataStatus also carries the product
        /// version in flag10.
        /// </summary>
        private HostUpdateStatus ToHostUpdateStatus(string viewerIp, string viewerSessionTime, string status, int mode)
        {
            var sendData = new HostUpdateStatus();

            if (mode == (int)HostUpdateStatusMode.ViewerDetails)
            {
                sendData.viewer_ip = viewerIp;
                sendData.viewer_last_session_time = viewerSessionTime;
            }
            else if (mode == (int)HostUpdateStatusMode.RemotedataStatus)
            {
                sendData.remotedata_status = status;
                sendData.flag10 = ApplicationUtils.GetProductVersion();
            }
            else if (mode == (int)HostUpdateStatusMode.HostStatus)
            {
                sendData.host_status = status;
            }
            else if (mode == (int)HostUpdateStatusMode.ViewerSessionClose)
            {
                sendData.viewer_session_close_time = viewerSessionTime;
            }

            return sendData;
        }

        /// <summary>
        /// Blank messages count as success; any exception reports false.
        /// </summary>
        public async Task<bool> ReceiveOnce()
        {
            bool bStatus = true;
            try
            {
                string retVal = await commManager.Receive();
                LogWriter.Debug("Host received a message: " + retVal);

                if (!string.IsNullOrWhiteSpace(retVal))
                {
                    bStatus = await ParseMessage(retVal);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error on ReceiveOnce: " + ex.Message);
                bStatus = false;
            }

            return bStatus;
        }

        /// <summary>
        /// bSendMsgToViewer false is used for relaunches after restart: authentication, the
        /// permission prompt and the viewer reply are skipped. Checks run in order: connection,
        /// machine id, proxy, codec file. A missing machine id returns silently; the last two
        /// failures reply hostNotReady.
        /// </summary>
        public async void ProcessStartHost(ReceiveMessageModel receiveData, bool bSendMsgToViewer = true)
        {
            try
            {
                if (!isConnected)
                {
                    LogWriter.Info("Start host command received - Not Connected ");
                    return;
                }

                LogWriter.Info("Start host command received");

                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");

                if (string.IsNullOrEmpty(machineId))
                {
                    LogWriter.Debug("Machine Id param is empty");
                    return;
                }

                ProxyServerModel proxyServer = ProxyServerManager.Instance.GetNearestProxyServer(machineId);

                string domainName = proxyServer?.Domain ?? string.Empty;

                if (string.IsNullOrEmpty(domainName))
                {
                    LogWriter.Debug("Error: Could not find a valid proxy server");
                    await SendHostNotReadyStatus(receiveData.from_machine_id, receiveData.getReplyToUserName());
                    return;
                }

                if (!rpcAppConnector.IsCodecFileExists())
                {
                    LogWriter.Debug("Error: Codec application not exists in the RpcAPP folder path");
                    await SendHostNotReadyStatus(receiveData.from_machine_id, receiveData.getReplyToUserName());
                    return;
                }

                string isAuthNeeded = ReceiveMessageModel.GetStringParam(startParams, "enableAuth", "");
                string sessionKey = ReceiveMessageModel.GetStringParam(startParams, "sessionKey", "");


                if (bSendMsgToViewer)
                {
                    if (checkAuthenticationRequired(isAuthNeeded, machineId, sessionKey))
                    {
                        await ProcessAuthenticateHost(receiveData, bSendMsgToViewer, false);
                    }
                    else
                    {
                        startCodecFTUApp(receiveData, bSendMsgToViewer);
                    }
                }
                else
                {
                    startCodecFTUApp(receiveData, bSendMsgToViewer);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessStartHost: " + ex.Message);
            }
        }

        /// <summary>
        /// When sending to a viewer, a blank key is replaced by a new GUID, and it is written into
        /// the message only if the param is absent. The message is saved as start params after
        /// launch. Relaunches without a viewer reuse the saved key, or a new GUID if it is blank.
        /// </summary>
        private async void startCodecHost(ReceiveMessageModel receiveData, bool bSendMsgToViewer, Dictionary<string, string> startParams, string machineId, ProxyServerModel proxyServer, string domainName, string isAuthNeeded, string sessionKey, string encryptKeySelectMode)
        {
            try
            {
                LogWriter.Debug("startCodecHost starts");

                if (bSendMsgToViewer)
                {
                    if (string.IsNullOrWhiteSpace(sessionKey))
                    {
                        sessionKey = Guid.NewGuid().ToString();
                    }

                    if (!receiveData.IsKeyExists("sessionKey"))
                    {
                        receiveData.AddParam("sessionKey", sessionKey);
                    }
                }
                else
                {
                    sessionKey = ReceiveMessageModel.GetStringParam(startParams, "sessionKey", "");
                    if (string.IsNullOrWhiteSpace(sessionKey))
                    {
                        sessionKey = Guid.NewGuid().ToString();
                    }
                }

                string connectionId = ReceiveMessageModel.GetStringParam(startParams, "connectionId", "");
                string viewerVersion = ReceiveMessageModel.GetStringParam(startParams, "viewerVersion", "");
                if (string.IsNullOrWhiteSpace(viewerVersion))
                {
                    // A viewer that sends no version gets the connection id folded into the
                    // machine id: "m1" with connectionId "42" becomes "m1_42", and connectionId
                    // becomes empty. That combined id then names the codec's pipe, its session key
                    // entry and its saved start-param file.
                    machineId = machineId + "_" + connectionId;
                    connectionId = string.Empty;
                }

                // The viewer is answered before the codec is launched. Start params are saved only
                // after a successful launch, with serverUrl added so a relaunch reuses the same
                // domain.
                await SendStartViewer(receiveData, bSendMsgToViewer, machineId, proxyServer, domainName, sessionKey, connectionId);

                if (StartRpcCodecApp(receiveData, startParams, proxyServer, domainName, machineId, proxyServer.UseSSL, isAuthNeeded, sessionKey, encryptKeySelectMode, connectionId, viewerVersion))
                {

                    includeDomainNameToStartParam(receiveData, domainName);
                    LogWriter.Debug("Saving start params");
                    SaveStartParams(receiveData, machineId);
                }
                else
                {
                    LogWriter.Debug("Failed to Start RpcApp");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in startCodecHost : " + ex.Message);
            }
        }

        private void includeDomainNameToStartParam(ReceiveMessageModel receiveData, string domainName)
        {
            if (!receiveData.IsKeyExists("serverUrl"))
            {
                receiveData.AddParam("serverUrl", domainName);
            }
        }

        private async Task SendStartViewer(ReceiveMessageModel receiveData, bool bSendMsgToViewer, string machineId, ProxyServerModel proxyServer, string domainName, string sessionKey, string connectionId)
        {
            if (bSendMsgToViewer)
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = receiveData.from_machine_id;
                sendData.to_username = receiveData.getReplyToUserName();

                var rpcFeatures = StorageFactory.DefaultStorage.GetFeatures();

                // bool.ToString gives "True", so the flags are lowercased; useSSL here and
                // hostInitiated in the chat reply are not. enableUDP is always "false" in UAC
                // mode, matching StartRpcCodecApp. hostpublicIp stays null until the background
                // fetch has finished.
                sendData.message_details.Set("startViewer", new Dictionary<string, string>
                    {
                        { "serverUrl", domainName },
                        { "serverLatency", proxyServer.ResponseTime.ToString() },
                        { "useSSL", proxyServer.UseSSL.ToString() },
                        { "enableUDP", RpcAppDef.IsUAC_Mode ? false.ToString().ToLower() : rpcFeatures.EnableUDP.ToString().ToLower() },
                        { "udpSwitchingDelay", 3.ToString() },
                        { "enableFT", rpcFeatures.EnableFileTransfer.ToString().ToLower() },
                        { "enableBHS", rpcFeatures.EnableBHS.ToString().ToLower() },
                        { "enableChat", rpcFeatures.EnableChat.ToString().ToLower() },
                        { "enableClipboard", rpcFeatures.EnableClipboard.ToString().ToLower() },
                        { "enableBlockInput", rpcFeatures.EnableBlockInput.ToString().ToLower() },
                        { "enableTakeScreenshot", rpcFeatures.EnableTakeScreenshot.ToString().ToLower() },
                        { "enableWhiteboard", rpcFeatures.EnableWhiteboard.ToString().ToLower() },
                        { "enableRecording", rpcFeatures.EnableRecording.ToString().ToLower() },
                        { "enableRestart", rpcFeatures.EnableRestart.ToString().ToLower() },
                        { "enableRemoteSound", rpcFeatures.EnableRemoteSound.ToString().ToLower() },
                        { "lockOnSessionEnd", rpcFeatures.LockOnSessionEnd.ToString().ToLower() },
                        { "deploymentId", rpcFeatures.DeploymentId },
                        { "policyUniqueId", rpcFeatures.PolicyUniqueId },
                        { "sessionKey", CredentialManager.Instance.encrypt(sessionKey) },
                        { "connectionId", connectionId },
                        { "hostpublicIp", HostPublicIPAddress },
                        { "hostVersion", ApplicationUtils.GetProductVersion() }
                    });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                await commManager.Send(sendMsg);
                LogWriter.Info("Websocket Host sending respose msg to viewer: " + sendMsg);

                AddSessionKeyToList(machineId, sessionKey);
            }
        }

        /// <summary>
        /// yyMMddHHmmssfff gives 15 digits at millisecond resolution; two calls in the same
        /// millisecond return the same id.
        /// </summary>
        private string GetConnectionId()
        {
            return DateTime.UtcNow.ToString("yyMMddHHmmssfff");
        }

        /// <summary>
        /// Starts a chat for every open codec session, each with a fresh connection id.
        /// </summary>
        private void OnChatPipeNotified()
        {
            namedPipe.Pipes.ForEach(pipe =>
            {
                ProcessStartChatStarted(pipe.ToUserName, pipe.FromMachineId, pipe.Name, GetConnectionId(), pipe.ViewerName, pipe.RemoteVersion, string.Empty, true);
            });
        }

        public async void ProcessStartChat(ReceiveMessageModel receiveData)
        {
            try
            {
                if (!isConnected)
                {
                    LogWriter.Debug("ProcessStartChat - Not Connected");
                    return;
                }

                LogWriter.Debug("ProcessStartChat start");
                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");
                if (string.IsNullOrEmpty(machineId))
                {

                    return;
                }
                string connectionId = ReceiveMessageModel.GetStringParam(startParams, "connectionId", "");
                string viewerName = ReceiveMessageModel.GetStringParam(startParams, "viewerName", "");
                string viewerVersion = ReceiveMessageModel.GetStringParam(startParams, "viewerVersion", "");
                string remoteOS = ReceiveMessageModel.GetStringParam(startParams, "remoteOS", "");

                ProcessStartChatStarted(receiveData.getReplyToUserName(), receiveData.from_machine_id, machineId, connectionId, viewerName, viewerVersion, remoteOS, false);

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessStartChat: " + ex.Message);
            }
        }

        /// <summary>
        /// Chat has no authentication or permission step, and it uses the nearest proxy overall
        /// rather than per machine id. The server runs as "&lt;machineId&gt;_Chat", the name
        /// OnAccessPipeNotified closes.
        /// </summary>
        private async void ProcessStartChatStarted(string touser_name, string from_machine_id, string machineId, string connectionId, string viewerName, string viewerVersion, string remoteOS, bool hostInitiated)
        {

            ProxyServerModel proxyServer = ProxyServerManager.Instance.GetNearestProxyServer();
            string domainname = proxyServer?.Domain ?? string.Empty;

            if (string.IsNullOrEmpty(domainname))
            {
                LogWriter.Debug("Error: Could not find a valid proxy server");
                await SendHostNotReadyStatus(from_machine_id, touser_name);
                return;
            }

            if (!await CheckforChatExeExists(from_machine_id, viewerVersion, remoteOS, touser_name))
            {
                return;
            }

            StartRpcChatApp(domainname, machineId, connectionId, viewerName, viewerVersion, remoteOS);

            var sendData = new SendMessageModel();
            sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
            sendData.message_details = new MessageDetails();
            sendData.to_machine_id = from_machine_id;
            sendData.to_username = touser_name;
            sendData.message_details.Set("startChatClient", new Dictionary<string, string>
                {
                    { "machineId", machineId },
                    { "serverUrl", domainname },
                    { "connectionId", connectionId },
                    { "hostVersion", ApplicationUtils.GetProductVersion() },
                    { "hostInitiated", hostInitiated.ToString() }
                });

            string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
            LogWriter.Debug("Websocket Host sending respose msg to chat: " + sendMsg);
            await commManager.Send(sendMsg);
        }

        /// <summary>
        /// Checks run in order: proxy, server executable, policy package, then authentication. Each
        /// failing check sends its own reply. The authentication path is flagged isFTU.
        /// </summary>
        public async void ProcessStartFTU(ReceiveMessageModel receiveData)
        {
            try
            {
                if (!isConnected)
                {
                    LogWriter.Debug("ProcessStartFTU -Not Connected ");
                    return;
                }
                LogWriter.Debug("ProcessStartFTU start");

                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");
                if (string.IsNullOrEmpty(machineId))
                {
                    return;
                }

                ProxyServerModel proxyServer = ProxyServerManager.Instance.GetNearestProxyServer();
                string domainName = proxyServer?.Domain ?? string.Empty;
                if (string.IsNullOrEmpty(domainName))
                {
                    LogWriter.Debug("Error: Could not find a valid proxy server");
                    await SendHostNotReadyforFTU(receiveData.from_machine_id, receiveData.getReplyToUserName());
                    return;
                }

                if (!await CheckforFileTransferExeExists(startParams, receiveData))
                {
                    return;
                }

                if (!await checkforFTUPolicyPackage(startParams, receiveData))
                {
                    return;
                }

                string isAuthNeeded = ReceiveMessageModel.GetStringParam(startParams, "enableAuth", "");
                string sessionKey = ReceiveMessageModel.GetStringParam(startParams, "sessionKey", "");

                if (checkAuthenticationRequired(isAuthNeeded, machineId, sessionKey))
                {
                    await ProcessAuthenticateHost(receiveData, true, true);
                }
                else
                {
                    startCodecFTUApp(receiveData, true);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessStartFTU: " + ex.Message);
            }
        }

        /// <summary>
        /// The launch proceeds unless the viewer sent a non-blank enableFT, a policy package id is
        /// stored, and the policy blocks the request. In that case the viewer gets
        /// ftuPolicyResponse and the launch stops. A missing feature record lets it through.
        /// </summary>
        private async Task<bool> checkforFTUPolicyPackage(Dictionary<string, string> startParam, ReceiveMessageModel receiveData)
        {
            if (!startParam.ContainsKey("enableFT"))
            {
                return true;
            }
            var appFeatures = StorageFactory.DefaultStorage.GetFeatures();
            if (appFeatures == null || string.IsNullOrWhiteSpace(appFeatures.PolicyUniqueId) || string.IsNullOrWhiteSpace(startParam["enableFT"]))
            {
                return true;
            }

            var requestFromViewer = ReceiveMessageModel.GetBoolParam(startParam, "enableFT", false);
            if (SystemUtils.PolicyPackageBlockFTU(appFeatures.PolicyUniqueId, requestFromViewer, appFeatures.EnableFileTransfer))
            {
                LogWriter.Info("Not proceeding with launching ftu server as ftu is disabled in the policy package");
                string fromMachineId = receiveData.from_machine_id;
                string fromUserName = receiveData.getReplyToUserName();
                await SendFTUPolicyResponse(fromMachineId, fromUserName);
                return false;
            }

            return true;
        }

        private async Task SendFTUPolicyResponse(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("ftuPolicyResponse", new Dictionary<string, string>
                { });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendFTUPolicyResponse: " + ex.Message);
            }
        }

        private async Task<bool> CheckforFileTransferExeExists(Dictionary<string, string> startParams, ReceiveMessageModel receiveData)
        {
            string remoteOS = ReceiveMessageModel.GetStringParam(startParams, "remoteOS", "");
            VersionInfo versionInfo = new VersionInfo(ReceiveMessageModel.GetStringParam(startParams, "viewerVersion", ""));
            VersionInfo compareVersion = new VersionInfo(1, 0, 191, 0);
            bool remoteversionUsesSocketIO = false;

            if (remoteOS == "0" && (remoteversionUsesSocketIO || versionInfo > compareVersion) || remoteOS == "1")
            {
                if (!rpcAppFTUConnector.IsFTUServerExists())
                {
                    LogWriter.Debug("Error: Transfer Server is not found in the folder path");
                    await SendHostNotReadyforFTU(receiveData.from_machine_id, receiveData.getReplyToUserName());
                    return false;
                }
            }
            return true;
        }

        private async Task<bool> CheckforChatExeExists(string from_machine_id, string viewerVersion, string remoteOS, string touser_name)
        {
            VersionInfo versionInfo = new VersionInfo(viewerVersion);
            VersionInfo compareVersion = new VersionInfo(1, 0, 229, 0);
            bool remoteversionUsesSocketIO = false;

            if (remoteOS == "0" && (remoteversionUsesSocketIO || versionInfo > compareVersion) || remoteOS == "1")
            {
                if (!rpcAppChatConnector.IsChatExists())
                {
                    LogWriter.Debug("Error: Chat exe is not found in the folder path");
                    await SendHostNotReadyforChat(from_machine_id, touser_name);
                    return false;
                }
            }

            return true;
        }

        private async Task SendHostNotReadyforChat(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("hostNotReadyChat", new Dictionary<string, string>
                { });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendHostNotReadyforChat: " + ex.Message);
            }
        }

        private async Task SendHostNotReadyforFTU(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("hostNotReadyFileTransfer", new Dictionary<string, string>
                { });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendHostNotReadyforFTU: " + ex.Message);
            }
        }

        /// <summary>
        /// The server's machine id gets the "_download" suffix, while ReferenceID keeps the plain
        /// id. On success the viewer gets the encrypted session key and the key is remembered for
        /// the machine id; on failure the viewer gets ftuLogOffResponse.
        /// </summary>
        private async Task startFTUServer(ReceiveMessageModel receiveData, string machineId, string domainName, string sessionKey, Dictionary<string, string> startParams)
        {
            try
            {
                string connectionId = ReceiveMessageModel.GetStringParam(startParams, "connectionId", "");
                string viewerIP = ReceiveMessageModel.GetStringParam(startParams, "viewerIp", "");
                string hostName = ReceiveMessageModel.GetStringParam(startParams, "hostName", "");
                string remoteVersion = ReceiveMessageModel.GetStringParam(startParams, "viewerVersion", "");
                string remoteOS = ReceiveMessageModel.GetStringParam(startParams, "remoteOS", "");
                string viewerToken = ReceiveMessageModel.GetStringParam(startParams, "remoteToken", "");

                if (StartRpcFTUApp(domainName, machineId, connectionId, viewerIP, hostName, remoteVersion, remoteOS, receiveData.getReplyToUserName(), viewerToken))
                {
                    if (string.IsNullOrWhiteSpace(sessionKey))
                    {
                        sessionKey = Guid.NewGuid().ToString();
                    }

                    var sendData = new SendMessageModel();
                    sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                    sendData.message_details = new MessageDetails();
                    sendData.to_machine_id = receiveData.from_machine_id;
                    sendData.to_username = receiveData.getReplyToUserName();

                    sendData.message_details.Set("startFTUClient", new Dictionary<string, string>
                    {
                        { "machineId", machineId },
                        { "serverUrl", domainName },
                        { "sessionKey", CredentialManager.Instance.encrypt(sessionKey) },
                        { "connectionId", connectionId },
                        { "hostVersion", ApplicationUtils.GetProductVersion() }
                    });
                    string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                    LogWriter.Debug("Websocket Host sending respose msg to FTU: " + sendMsg);
                    await commManager.Send(sendMsg);

                    AddSessionKeyToList(machineId, sessionKey);
                }
                else
                {
                    var sendData = new SendMessageModel();
                    sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                    sendData.message_details = new MessageDetails();
                    sendData.to_machine_id = receiveData.from_machine_id;
                    sendData.to_username = receiveData.getReplyToUserName();

                    sendData.message_details.Set("ftuLogOffResponse", new Dictionary<string, string>
                    {
                    });
                    string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                    LogWriter.Debug("Websocket Host sending respose msg to FTU: " + sendMsg);
                    await commManager.Send(sendMsg);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in startFTUServer: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or empty restartMode is ignored.
        /// </summary>
        public void RestartHost(ReceiveMessageModel receiveData)
        {
            try
            {
                if (!isConnected)
                {
                    LogWriter.Debug("RestartHost -Not Connected ");
                    return;
                }
                LogWriter.Debug("RestartHost start ");

                Dictionary<string, string> startParams = receiveData.getParams();

                if (!startParams.ContainsKey("restartMode"))
                {
                    return;
                }

                string restartMode = startParams["restartMode"];

                if (string.IsNullOrEmpty(restartMode))
                {
                    return;
                }

                RestartHostMachine(restartMode);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in RestartHost: " + ex.Message);
            }
        }

        /// <summary>
        /// This must run after RegisterHost succeeds, because ProcessStartHost returns without
        /// launching while isConnected is false. Launches pass bSendMsgToViewer false, so no
        /// authentication, permission prompt or viewer reply takes place. A file that fails to load
        /// gives null, and ProcessStartHost logs the resulting exception.
        /// </summary>
        public void LaunchRpcAppsOnRestart()
        {
            try
            {
                LogWriter.Debug("LaunchRpcAppsOnRestart start");
                if (Directory.Exists(startParamPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(startParamPath);
                    var fileInfo = dirInfo.GetFiles("*.txt");
                    if (fileInfo != null)
                    {
                        foreach (FileInfo file in fileInfo)
                        {
                            LogWriter.Debug("Starting RPCApp after restart");
                            //Read start parameter

                            ReceiveMessageModel data = LoadStartParams(file.FullName);

                            //Start RPC app

                            Task.Run(() =>
                            {
                                ProcessStartHost(data, false);
                            }).Wait();

                            LogWriter.Debug("Started RPCApp");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in LaunchRpcAppsOnRestart: " + ex.Message);
            }
        }

        private async Task SendHostNotReadyStatus(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("hostNotReady", new Dictionary<string, string>
                          {
                          });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendHostNotReadyStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Any codec already running for this machine id is closed first, so a repeated start
        /// replaces it.
        /// </summary>
        protected bool StartRpcCodecApp(ReceiveMessageModel receiveData, Dictionary<string, string> startParams,
            ProxyServerModel proxyServer, string url, string machineId, bool useSSL, string isAuthNeeded, string sessionKey, string encryptKeySelectMode, string connectionId, string viewerVersion)
        {
            bool status = false;
            try
            {
                string viewerIP = ReceiveMessageModel.GetStringParam(startParams, "viewerIp", "");
                string hostName = ReceiveMessageModel.GetStringParam(startParams, "hostName", "");
                string viewerName = ReceiveMessageModel.GetStringParam(startParams, "viewerName", "");
                string enableFT = ReceiveMessageModel.GetStringParam(startParams, "enableFT", "");
                string remoteOS = ReceiveMessageModel.GetStringParam(startParams, "remoteOS", "");
                string browserId = ReceiveMessageModel.GetStringParam(startParams, "browserId", "");
                string webLauncherFlow = ReceiveMessageModel.GetStringParam(startParams, "webLauncherFlow", "");
                string enableRemotePrint = ReceiveMessageModel.GetStringParam(startParams, "enableRemotePrint", "");

                rpcAppConnector.CloseApp(machineId);

                RpcAppStartParam param = new RpcAppStartParam();

                param.ReferenceID = machineId;
                param.Url = url;
                param.UseSSL = useSSL;
                param.MachineId = machineId;
                param.ConnectionId = connectionId;
                param.MachineDescription = !string.IsNullOrWhiteSpace(hostName) ? hostName : this.host_name;
                param.UserName = ConnectionData.UserName;
                param.EncryptKeySelectMode = null;
                param.RemoteVersion = viewerVersion;
                param.RemoteOS = remoteOS;
                param.HostName = hostName;
                param.ViewerIP = viewerIP;
                param.HostIP = HostPublicIPAddress;
                param.ProxyServerLatency = proxyServer.ResponseTime.ToString();
                param.ProxyServerDomain = proxyServer.Domain;
                param.FromMachineId = receiveData.from_machine_id;
                param.ToUserName = receiveData.getReplyToUserName();
                param.ViewerName = viewerName;
                param.BrowserId = browserId;
                // bool.Parse throws on anything but "true" or "false" in any case; the catch below
                // then returns false and no codec starts.
                param.IsWebLauncher = !string.IsNullOrWhiteSpace(webLauncherFlow) && bool.Parse(webLauncherFlow);
                param.RemoteUserName = receiveData.getReplyToUserName();

                if (!string.IsNullOrEmpty(encryptKeySelectMode))
                {
                    param.EncryptKeySelectMode = encryptKeySelectMode;
                }

                param.Token = ConnectionData.Token;

                param.AppFeatures = StorageFactory.DefaultStorage.GetFeatures();
                param.AccessControlSettings = StorageFactory.DefaultStorage.GetAccessControlSettings();
                if (!string.IsNullOrWhiteSpace(isAuthNeeded) && param.AccessControlSettings != null)
                {
                    param.AccessControlSettings.EnableWindowsAuthentication = param.AccessControlSettings.EnableWindowsAuthentication || isAuthNeeded == "1";
                }

                if (param.AppFeatures != null)
                {
                    // The mode defaults to 1 or 0 from the stored flag, and a non-blank enableFT
                    // from the viewer overrides it. The mode is computed before the flag is
                    // overwritten, so SetEnableFileTransferMode sees the stored value. Any
                    // enableFT value other than "1" turns the flag off.
                    param.AppFeatures.EnableFileTransferMode = param.AppFeatures.EnableFileTransfer ? 1 : 0;

                    if (!string.IsNullOrWhiteSpace(enableFT))
                    {
                        param.AppFeatures.EnableFileTransferMode = SystemUtils.SetEnableFileTransferMode(!string.IsNullOrWhiteSpace(param.AppFeatures.PolicyUniqueId), enableFT == "1", param.AppFeatures.EnableFileTransfer);
                        param.AppFeatures.EnableFileTransfer = enableFT == "1";
                    }

                    if (!string.IsNullOrWhiteSpace(enableRemotePrint))
                    {
                        param.AppFeatures.EnableRemotePrint = enableRemotePrint == "1";
                    }

                    // UDP stays off in UAC mode, the same as the enableUDP value sent to the
                    // viewer.
                    if (RpcAppDef.IsUAC_Mode)
                    {
                        param.AppFeatures.EnableUDP = false;
                    }
                }

                param.SessionKey = sessionKey;

                var currentSessionId = WindowsSessionHelper.GetCurrentConsoleSessionId();
                // A console session id of 0xFFFF_FFFF falls back to the last known session id.
                int? currentAppSessionId = (currentSessionId == 0xFFFF_FFFF) ? lastActiveSessionId : (int?)currentSessionId;
                LogWriter.Debug("Current app session id:" + currentAppSessionId);
                status = startHostApp(param, currentAppSessionId);

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartRpcCodecApp: " + ex.Message);
            }
            return status;
        }

        protected void StartRpcChatApp(string domainName, string machineId, string connectionId, string viewerName, string remoteVersion, string remoteOS)
        {
            try
            {
                RpcAppChatFTUStartParam param = new RpcAppChatFTUStartParam();

                param.Server = domainName;
                param.UserName = ConnectionData.UserName;
                param.MachineId = machineId + "_Chat";
                param.ConnectionId = connectionId;
                param.Token = ConnectionData.Token;
                param.ViewerName = viewerName;
                param.RemoteVersion = remoteVersion;
                param.RemoteOS = remoteOS;
                param.ReferenceID = machineId + "_Chat";

                rpcAppChatConnector.startChatAppServer(param);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartRpcChatApp: " + ex.Message);
            }
        }

        /// <summary>
        /// ftuLock is shared with CloseFTUServer, so a start and a close never run at the same
        /// time.
        /// </summary>
        protected bool StartRpcFTUApp(string domainName, string machineId, string connectionId, string viewerIP, string hostName, string remoteVersion, string remoteOS, string viewerTopic, string viewerToken)
        {
            bool result = false;
            try
            {
                lock (ftuLock)
                {
                    RpcAppChatFTUStartParam param = new RpcAppChatFTUStartParam();

                    param.Server = domainName;
                    param.UserName = ConnectionData.UserName;
                    param.ReferenceID = machineId;
                    param.MachineId = machineId + "_download";
                    param.ConnectionId = connectionId;
                    param.Token = ConnectionData.Token;
                    param.HostName = hostName;
                    param.ViewerIP = viewerIP;
                    param.HostMachineId = this.ConnectionData.MachineID;
                    param.RemoteVersion = remoteVersion;
                    param.RemoteOS = remoteOS;
                    param.HostIP = this.HostPublicIPAddress;

                    param.UserNameViewer = viewerTopic;
                    param.TokenViewer = viewerToken;

                    result = rpcAppFTUConnector.startFTUAppServer(param);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in StartRpcFTUApp: " + ex.Message);
            }
            return result;
        }

        protected void RestartHostMachine(string restartMode)
        {
            rpcAppConnector.restartHost(restartMode, 0);
        }

        /// <summary>
        /// Asks every codec to close, then pauses half a second; no reply is awaited.
        /// </summary>
        public void CloseAllAppBeforeExit()
        {
            try
            {
                namedPipe.Pipes.ForEach(pipe =>
                {
                    namedPipe.WriteToPipe(pipe.Name, CalvaBexPerformanceGeneralCommands.CLOSE_APP, "1");
                });
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception occurred at CloseAllAppBeforeExit" + ex.Message);
            }
        }

        public void CloseAllRpcApps()
        {
            try
            {
                rpcAppConnector.CloseAllApps();
                rpcAppChatConnector.CloseAllApps();
                rpcAppFTUConnector.CloseAllApps();
                accessNotifierPipe.CloseAllApps();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CloseAllRpcApps: " + ex.Message);
            }
        }

        private void OnWhiteBoardClosed()
        {
            accessNotifierPipe.OnWhiteBoardClose();
        }

        /// <summary>
        /// isAppExit is set first so the wait loops end at their next timeout. Handlers are removed
        /// before the fields are nulled, and the instance cannot be used after this.
        /// </summary>
        public void Dispose()
        {
            try
            {
                isAppExit = true;
                commManager.OnClosed -= CommManager_OnClosed;
                commManager.OnWebSocketClosed -= CommManager_OnWebSocketClosed;

                rpcAppConnector.OnProcessExit -= RpcAppConnector_OnProcessExit;
                rpcAppConnector.CodecStartNotify -= OnCodecStartNotified;

                namedPipe.PipeNotify -= OnPipeNotified;
                accessNotifierPipe.PipeNotify -= OnAccessPipeNotified;
                accessNotifierPipe.WhiteboardPipeNotify -= OnWhiteboardPipeNotified;
                accessNotifierPipe.ChatPipeNotify -= OnChatPipeNotified;
                whiteboardUtil.WhiteboardClosed -= OnWhiteBoardClosed;

                fileTransferLogUtil.FileTransferLogRead -= UpdateFileTransferAsync;
                permissionUtil.RequestPermissionCompleted -= OnRequestPermissionCompleted;
                rpcSessionLog.StartEndApiCallNotify -= StartEndApiCall;

                rpcSessionLog.Dispose();
                printingUtility?.Dispose();

                rpcSessionLog = null;
                Sessionlist = null;
                commManager = null;
                rpcAppConnector = null;
                rpcAppChatConnector = null;
                rpcAppFTUConnector = null;
                namedPipe = null;
                accessNotifierPipe = null;
                fileTransferLogUtil = null;
                permissionUtil = null;

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in Dispose: " + ex.Message);
            }
        }

        public void CloseRpcAppsIfNotActiveSession(int activeSession)
        {
            rpcAppConnector.CloseRpcAppsIfNotActiveSession(activeSession);
        }

        public void NetworkAvailabilityChanged(bool isNetworkAvailable)
        {
            this.isNetworkAvailable = isNetworkAvailable;
            rpcSessionLog.NetworkAvailabilityChanged(isNetworkAvailable);
        }

        /// <summary>
        /// Up to two tries, with a one-second pause after each failure including the last, so a
        /// double failure costs about two seconds. The second try targets lastActiveSessionId when
        /// it is set, rather than the session passed in.
        /// </summary>
        private bool startHostApp(RpcAppStartParam param, int? activeSessionId)
        {
            LogWriter.Info("starting startHostApp start");

            bool bResult = false;

            try
            {
                int retryCount = 2;
                int? currentActiveSessionId = activeSessionId;
                for (int i = 1; i <= retryCount; i++)
                {
                    if (rpcAppConnector.startHostApp(param, currentActiveSessionId))
                    {
                        bResult = true;
                        break;
                    }
                    else
                    {
                        Task.Delay(1000).Wait();

                        LogWriter.Debug("Error in starting host app, retry:" + i);

                        if (lastActiveSessionId != null)
                        {
                            currentActiveSessionId = lastActiveSessionId;
                            LogWriter.Debug("Session id changed to :" + currentActiveSessionId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in startHostApp: " + ex.Message);
            }

            LogWriter.Debug("starting startHostApp end");

            return bResult;
        }


        /// <summary>
        /// Overwrites any earlier file for the machine id.
        /// </summary>
        private void SaveStartParams(ReceiveMessageModel data, string machineId)
        {
            try
            {
                if (!Directory.Exists(startParamPath))
                {
                    Directory.CreateDirectory(startParamPath);
                }
                string fileName = startParamPath + "\\" + Path.GetFileName(machineId) + ".txt";
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                File.WriteAllText(fileName, Newtonsoft.Json.JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed to Save Viewer Params : Machine Id - " + machineId + ", Error - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing or unparsable file.
        /// </summary>
        private ReceiveMessageModel LoadStartParams(string filePath)
        {
            ReceiveMessageModel result = null;
            try
            {
                if (File.Exists(filePath))
                {
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<ReceiveMessageModel>(File.ReadAllText(filePath));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in LoadStartParams: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Awaited inline from ParseMessage, so it holds the receive loop until the send completes.
        /// </summary>
        public async Task ProcessHostFeatures(ReceiveMessageModel receiveData)
        {
            if (!isConnected)
            {
                LogWriter.Debug("Process Host Features - Not Connected");
                return;
            }

            LogWriter.Debug("Process Host Features start");
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = receiveData.from_machine_id;
                sendData.to_username = receiveData.getReplyToUserName();

                var rpcFeatures = StorageFactory.DefaultStorage.GetFeatures();

                sendData.message_details.Set("hostFeatures",
                   new Dictionary<string, string> { { "enableFT", rpcFeatures.EnableFileTransfer.ToString().ToLower() },
                           { "enableChat", rpcFeatures.EnableChat.ToString().ToLower() },
                           { "enableRestart", rpcFeatures.EnableRestart.ToString().ToLower() }});

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer with Host features: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessHostFeatures: " + ex.Message);
            }
        }

        /// <summary>
        /// Credentials are decrypted only when present; blank ones stay empty, and Authenticate
        /// then skips that method. On success Authenticate has already launched the apps and
        /// nothing is sent here. On failure the viewer gets the lock state, the remaining wait in
        /// seconds and which methods are on. isFTU is echoed as fileTransferAuth, the param
        /// startCodecFTUApp routes on. Exceptions go back to ProcessStartHost or ProcessStartFTU,
        /// which log them.
        /// </summary>
        public async Task ProcessAuthenticateHost(ReceiveMessageModel receiveData, bool bSendMsgToViewer, bool isFTU)
        {
            LogWriter.Info("Authentication in Host started");
            try
            {
                Dictionary<string, string> startParams = receiveData.getParams();
                string encPersonalKey = ReceiveMessageModel.GetStringParam(startParams, "personalKey", "");
                string encUserName = ReceiveMessageModel.GetStringParam(startParams, "userNameWin", "");
                string encPassword = ReceiveMessageModel.GetStringParam(startParams, "password", "");
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");
                string isAuthNeeded = ReceiveMessageModel.GetStringParam(startParams, "enableAuth", "");
                string remoteVersion = ReceiveMessageModel.GetStringParam(startParams, "viewerVersion", "");
                string remoteOS = ReceiveMessageModel.GetStringParam(startParams, "remoteOS", "");
                string webLauncherFlow = ReceiveMessageModel.GetStringParam(startParams, "webLauncherFlow", "");
                // bool.Parse accepts "true" or "false" in any case; any other non-blank value
                // throws FormatException.
                bool bWebLauncher = !string.IsNullOrWhiteSpace(webLauncherFlow) && bool.Parse(webLauncherFlow);

                string personalKey = string.Empty, userName = string.Empty, password = string.Empty;

                if (!string.IsNullOrWhiteSpace(encPersonalKey))
                {
                    personalKey = CredentialManager.Instance.decrypt(encPersonalKey);
                }
                if (!string.IsNullOrWhiteSpace(encUserName))
                {
                    userName = CredentialManager.Instance.decrypt(encUserName);
                }
                if (!string.IsNullOrWhiteSpace(encPassword))
                {
                    password = CredentialManager.Instance.decrypt(encPassword);
                }

                RpcAppStartParam param = new RpcAppStartParam();
                param.AccessControlSettings = StorageFactory.DefaultStorage.GetAccessControlSettings();

                if (!string.IsNullOrWhiteSpace(isAuthNeeded) && param.AccessControlSettings != null)
                {
                    param.AccessControlSettings.EnableWindowsAuthentication = param.AccessControlSettings.EnableWindowsAuthentication || isAuthNeeded == "1";
                }

                int waitTime = 0;
                bool locked = false;
                string authenticatedType = string.Empty;

                bool isAuthenticated = Authenticate(receiveData, machineId, personalKey, userName, password, out waitTime, out locked, param, out authenticatedType, bSendMsgToViewer, remoteVersion, remoteOS, bWebLauncher);

                if (!isAuthenticated)
                {
                    var sendData = new SendMessageModel();
                    sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                    sendData.message_details = new MessageDetails();
                    sendData.to_machine_id = receiveData.from_machine_id;
                    sendData.to_username = receiveData.getReplyToUserName();

                    sendData.message_details.Set("authenticateHostResponse", new Dictionary<string, string>
                    {
                        { "isAuthenticated", isAuthenticated.ToString() },
                        { "isLocked", locked.ToString() },
                        { "waitTime", waitTime.ToString() },
                        { "enablePersonalKeyAuth", param.AccessControlSettings.EnablePersonalKeyAuthentication.ToString() },
                        { "enableWindowsAuth", param.AccessControlSettings.EnableWindowsAuthentication.ToString() },
                        { "authenticatedType", authenticatedType },
                        { "fileTransferAuth", isFTU.ToString() }
                    });

                    string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                    LogWriter.Debug("Websocket Host sending respose msg to viewer with authenticate host response: " + sendMsg);
                    await commManager.Send(sendMsg);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ProcessAuthenticateHost: " + ex.Message);
                throw ex;
            }
        }

        private void startApplicationsOnAuthSuccess(bool isAuthenticated, ReceiveMessageModel receiveData, bool bSendMsgToViewer)
        {
            if (!isAuthenticated)
            {
                return;
            }
            startCodecFTUApp(receiveData, bSendMsgToViewer);
        }

        /// <summary>
        /// Order matters. The stored info is loaded, the daily reset is applied, and a locked
        /// machine id is rejected before any credential is checked, so a locked attempt neither
        /// counts nor resets the fail count. When both methods are enabled, both the Windows check
        /// and the personal key check run, and one success is enough. authenticatedType keeps the
        /// last method that failed, so Pin wins when both fail, and it can read Pin even when
        /// Windows succeeded.
        /// </summary>
        private bool Authenticate(ReceiveMessageModel receiveData, string machineId, string personalKey, string userName, string password, out int waitTime, out bool locked, RpcAppStartParam param, out string authenticatedType, bool bSendMsgToViewer, string remoteVersion, string remoteOS, bool isWeblauncher)
        {
            waitTime = 0;
            locked = false;
            authenticatedType = string.Empty;
            try
            {
                ConnectionInfo connectionInfo = new ConnectionInfo();

                if (StorageFactory.DefaultStorage.GetConnectionSettings(machineId, out connectionInfo))
                {
                    LogWriter.Debug("Connection info data loaded.machine id: " + machineId + ", " + connectionInfo.ToString());
                    checkforConnectionInfoReset(machineId, connectionInfo);
                    if (checkFailedAttempts(connectionInfo, out waitTime))
                    {
                        locked = true;
                        LogWriter.Debug("Locked due to failed attempt wait time is not met yet: Failed attempts: " + connectionInfo.FailCount + ", pending wait time: " + waitTime);
                        return false;
                    }
                }

                // The out argument replaces the instance created above, so it may come back null
                // when nothing is stored.
                if (connectionInfo == null)
                {
                    connectionInfo = new ConnectionInfo();
                }

                connectionInfo.ResetAuthParams();

                if (param.AccessControlSettings.EnableWindowsAuthentication && !string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(password))
                {
                    if (SystemUtils.AuthenticateWindowsCredentials(userName, password))
                    {
                        LogWriter.Info("Windows authentication success!!");
                        connectionInfo.Authenticated = true;
                        connectionInfo.WinAuth = true;
                        connectionInfo.UserName = userName;
                        connectionInfo.Password = password;
                    }
                    else
                    {
                        authenticatedType = AccessControlAuthType.Win;
                        LogWriter.Info("Windows authentication failed!!");
                    }
                }

                if (param.AccessControlSettings.EnablePersonalKeyAuthentication && !string.IsNullOrWhiteSpace(personalKey) && !string.IsNullOrWhiteSpace(param.AccessControlSettings.PersonalKey))
                {
                    string decryptedKey = getPersonalkeyDecrypted(remoteVersion, remoteOS, param, isWeblauncher);

                    if (personalKey.Equals(decryptedKey))
                    {
                        LogWriter.Info("Personal Key authentication success!!");
                        connectionInfo.Authenticated = true;
                    }
                    else
                    {
                        authenticatedType = AccessControlAuthType.Pin;
                        LogWriter.Info("Personal Key authentication failed!!");
                    }
                }

                // Apps are launched here, before the attempt is recorded, so the caller sends
                // nothing on success and builds a reply only on failure.
                startApplicationsOnAuthSuccess(connectionInfo.Authenticated, receiveData, bSendMsgToViewer);

                LogWriter.Info("Authentication status: " + connectionInfo.Authenticated);
                connectionInfo.LastTryEpochSeconds = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                // Success clears the count and each failure adds one. Reaching three here only
                // fills waitTime for the reply; the lockout itself is enforced on the next attempt
                // by the check at the top.
                connectionInfo.FailCount = connectionInfo.Authenticated ? 0 : (connectionInfo.FailCount + 1);
                if (connectionInfo.FailCount >= 3)
                {
                    checkFailedAttempts(connectionInfo, out waitTime);
                }

                LogWriter.Debug("Saving connection info data. machine id: " + machineId + connectionInfo.ToString());
                StorageFactory.DefaultStorage.SetConnectionSettings(machineId, connectionInfo);

                return connectionInfo.Authenticated;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in Authenticate: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// The V2 key is used when the viewer came through the web launcher, sent no version or OS,
        /// or CredentialManager reports its version as latest. It is used only if PersonalKeyV2 is
        /// non-blank; otherwise the older PersonalKey is decrypted. remoteOS must be a PlatformType
        /// name or number, or Enum.Parse throws and Authenticate rethrows.
        /// </summary>
        private string getPersonalkeyDecrypted(string remoteVersion, string remoteOS, RpcAppStartParam param, bool isWeblauncher)
        {
            bool latestVersion = isWeblauncher || string.IsNullOrWhiteSpace(remoteVersion) || string.IsNullOrWhiteSpace(remoteOS);
            if (!latestVersion)
            {
                latestVersion = CredentialManager.Instance.IsLatestRemoteVersion(new VersionInfo(remoteVersion), (PlatformType)Enum.Parse(typeof(PlatformType), remoteOS));
            }
            string key = latestVersion && !string.IsNullOrWhiteSpace(param.AccessControlSettings.PersonalKeyV2) ? param.AccessControlSettings.PersonalKeyV2 : param.AccessControlSettings.PersonalKey;
            return CredentialManager.Instance.decrypt(key);
        }

        /// <summary>
        /// The fail count is cleared when the last try fell on a different local calendar day, not
        /// after 24 hours: a try at 23:59 and the next at 00:01 resets it. The cleared count is
        /// saved at once, so the lockout check that follows sees it.
        /// </summary>
        private void checkforConnectionInfoReset(string machineId, ConnectionInfo connectionInfo)
        {
            try
            {
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                origin = origin.AddSeconds(connectionInfo.LastTryEpochSeconds).ToLocalTime();

                if (origin.Date != DateTime.Now.Date)
                {
                    connectionInfo.FailCount = 0;
                    StorageFactory.DefaultStorage.SetConnectionSettings(machineId, connectionInfo);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in connectionInfo reset checking: " + ex.Message);
            }
        }

        /// <summary>
        /// Lockout starts at three failures and doubles with each further one: the wait is
        /// 2^(FailCount-2) minutes from the last try. So 3 failures give 120 s, 4 give 240 s and 5
        /// give 480 s. With 4 failures and the last try 100 s ago, waitTime is 140 and the method
        /// returns true. Below three failures it returns false with waitTime 0.
        /// </summary>
        private bool checkFailedAttempts(ConnectionInfo connectionInfo, out int waitTime)
        {
            waitTime = 0;
            try
            {
                if (connectionInfo.FailCount < 3)
                {
                    return false;
                }

                // Both sides are whole Unix seconds in UTC, so the elapsed time does not depend on
                // the local time zone.
                int timeElapsed = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds - connectionInfo.LastTryEpochSeconds;

                int remainingTime = Convert.ToInt32(Math.Pow(2, (connectionInfo.FailCount - 2)) * 60);

                if (remainingTime > timeElapsed)
                {
                    waitTime = remainingTime - timeElapsed;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in checkFailedAttempts: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Authentication is required when Windows or personal key auth is on and the machine id
        /// does not already hold this session key. In that case the old key for the machine id is
        /// dropped. With both methods off, the stored connection info for the machine id is
        /// replaced by a freshly reset one.
        /// </summary>
        private bool checkAuthenticationRequired(string isAuthNeeded, string machineId, string sessionKey)
        {
            try
            {
                LogWriter.Debug("Inside checkAuthenticationRequired");

                RpcAppStartParam param = new RpcAppStartParam();
                param.AccessControlSettings = StorageFactory.DefaultStorage.GetAccessControlSettings();

                // A per-connection enableAuth of "1" can turn Windows auth on but never off.
                // StartRpcCodecApp and ProcessAuthenticateHost apply the same rule, and the three
                // must stay in step.
                if (!string.IsNullOrWhiteSpace(isAuthNeeded) && param.AccessControlSettings != null)
                {
                    param.AccessControlSettings.EnableWindowsAuthentication = param.AccessControlSettings.EnableWindowsAuthentication || isAuthNeeded == "1";
                }

                if (param.AccessControlSettings.EnablePersonalKeyAuthentication || param.AccessControlSettings.EnableWindowsAuthentication)
                {

                    if (isSessionExists(machineId, sessionKey))
                    {
                        LogWriter.Debug("Authentication not required, Session key already exists");
                        return false;
                    }
                    else
                    {
                        RemoveSessionKeyFromList(machineId);
                        return true;
                    }
                }
                else
                {
                    ConnectionInfo connectionInfo = new ConnectionInfo();
                    connectionInfo.ResetAuthParams();
                    StorageFactory.DefaultStorage.SetConnectionSettings(machineId, connectionInfo);

                    LogWriter.Debug("Authentication not required, AccessControlSettings values are false");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in checkAuthenticationRequired: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// A blank key never matches, so a viewer that sends no session key always goes through
        /// authentication and the permission prompt when they are enabled.
        /// </summary>
        private bool isSessionExists(string machineId, string sessionKey)
        {
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                return false;
            }

            lock (Sessionlist)
            {
                var verify = Sessionlist.Where(x => x.Key == machineId);
                if (verify.Any())
                {
                    if (verify.FirstOrDefault().Value == sessionKey)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Remove then Add replaces the key for a machine id; Dictionary.Add alone throws on a
        /// duplicate key.
        /// </summary>
        private void AddSessionKeyToList(string key, string value)
        {
            try
            {
                lock (Sessionlist)
                {
                    if (Sessionlist.Where(x => x.Key == key).Any())
                    {
                        Sessionlist.Remove(key);
                    }

                    Sessionlist.Add(key, value);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in AddSessionKeyToList: " + ex.Message);
            }

        }

        private void RemoveSessionKeyFromList(string key)
        {
            try
            {
                lock (Sessionlist)
                {
                    if (Sessionlist.Where(x => x.Key == key).Any())
                    {
                        Sessionlist.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in RemoveSessionKeyFromList: " + ex.Message);
            }

        }

        /// <summary>
        /// Sends nothing while disconnected. Null fields are omitted, so only the fields
        /// ToHostUpdateStatus set for the mode go out. host_status and remotedata_status are cached
        /// only after the send succeeds, and UpdateHostStatus and UpdateHostRemoteDataStatus
        /// compare against that cache.
        /// </summary>
        private async void UpdateHostSessionLogDetails(HostUpdateStatus sendData)
        {
            if (!isConnected)
            {
                LogWriter.Warning("Skipping HOST_DETAILS_UPDATE - Not Connected");
                return;
            }

            LogWriter.Debug("Process HOST_DETAILS_UPDATE websocket message send start");
            try
            {
                var updateMessage = new SendHostUpdateMessage();
                updateMessage.message_type = WebSocketDef.MESSAGE_TYPE__HOST_DETAILS_UPDATE;
                updateMessage.details = sendData;

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(updateMessage, Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

                LogWriter.Info("Websocket Host details update sending: " + sendMsg);

                await commManager.Send(sendMsg);

                if (!string.IsNullOrWhiteSpace(sendData.host_status))
                {
                    inSessionStatus = sendData.host_status;
                }
                if (!string.IsNullOrWhiteSpace(sendData.remotedata_status))
                {
                    RemotedataStatusPrevious = sendData.remotedata_status;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in HOST_DETAILS_UPDATE websocket send: " + ex.Message);
            }
        }

        public void UpdateHostRemoteDataStatus(string status)
        {
            UpdateHostRemoteDataStatus(status, ToHostUpdateStatus(string.Empty, string.Empty, status, (int)HostUpdateStatusMode.RemotedataStatus));
        }

        /// <summary>
        /// Skipped when the status equals the last one sent. The cache is cleared before sending
        /// and set again only after a successful send, so a failed send lets the next call go
        /// through. UpdateHostSessionLogDetails also drops the message while not connected.
        /// </summary>
        public void UpdateHostRemoteDataStatus(string status, HostUpdateStatus sendData)
        {
            LogWriter.Info("update_host_details api call start");
            try
            {
                if (RemotedataStatusPrevious == status)
                {
                    LogWriter.Info("Skipping update_host_details websocket call as remotedata_status flag is already set to " + status);
                    return;
                }

                RemotedataStatusPrevious = string.Empty;

                UpdateHostSessionLogDetails(sendData);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in UpdateHostRemoteDataStatus: " + ex.Message);
            }

            LogWriter.Info("update_host_details api call end");
        }

        /// <summary>
        /// The source is not kept, so the returned token is never cancelled from here.
        /// </summary>
        public CancellationToken GetCancellationToken()
        {
            var cts = new CancellationTokenSource();
            return cts.Token;
        }

        public bool IsReconnectNeeded()
        {
            return bReconnect;
        }

        public bool IsInvalidToken()
        {
            return bInvalidToken;
        }

        public void SetInvalidTokenStatus(bool isInvalid)
        {
            bInvalidToken = isInvalid;
        }

        public void CloseFTUServer(ReceiveMessageModel receiveData)
        {
            try
            {
                lock (ftuLock)
                {
                    LogWriter.Debug("Close FTU Server start");
                    string machineId = ReceiveMessageModel.GetStringParam(receiveData.getParams(), "machineId", "");
                    if (string.IsNullOrWhiteSpace(machineId)) { return; }
                    rpcAppFTUConnector.CloseFTUServer(machineId);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in ftu server close: " + ex.Message);
            }
        }

        /// <summary>
        /// Refetches only while no address is known and more than 60 s have passed since the last
        /// attempt. The timestamp is updated before the thread starts, so a second call within the
        /// window does not start another fetch.
        /// </summary>
        public void CheckAndFetchPublicIPAddress()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(HostPublicIPAddress))
                {
                    if ((DateTime.Now - PublicIPLastFetched).TotalSeconds > 60)
                    {
                        LogWriter.Info("Check and fetch public ip address function triggered");
                        PublicIPLastFetched = DateTime.Now;
                        StartPublicIPAddressThread();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in fetch public ip address checking: " + ex.Message);
            }
        }

        public void StartPublicIPAddressThread()
        {
            var publicIPThread = new Thread(getHostPublicIPAddress);
            publicIPThread.Start();
        }

        private void getHostPublicIPAddress()
        {
            HostPublicIPAddress = SystemUtils.GetPublicIPAddress();
        }

        private string getPublicIPAddress()
        {
            if (string.IsNullOrWhiteSpace(HostPublicIPAddress))
            {
                getHostPublicIPAddress();
            }
            return HostPublicIPAddress;
        }

        public void ResetRemotedataPreviousStatus()
        {
            RemotedataStatusPrevious = string.Empty;
        }

        /// <summary>
        /// Statuses not listed are ignored. Proxy failover is skipped while isNetworkAvailable is
        /// false. For an RDP switch, a non-numeric session id makes Convert.ToInt32 throw to the
        /// caller.
        /// </summary>
        public void OnPipeNotified(Pipe pipe)
        {
            switch (pipe.CodecConnectionStatus)
            {
                case CodecConnectionStatus.HOSTSTARTTIME1008:
                    OnSetStartTimeReceived(pipe);
                    break;

                case CodecConnectionStatus.HOSTAPISESSIONLOG1009:
                    rpcSessionLog.SaveAccessLogData(pipe, pipe.Name);
                    break;

                case CodecConnectionStatus.HOSTCODECCLOSED1014:
                    OnCodecClosedReceived(pipe);
                    break;

                case CodecConnectionStatus.RDPSWITCHSESSION1016:
                    LogWriter.Info("Got RDP Switch Session request from codec: " + pipe.Name + ", requested session id: " + pipe.RDPSessionId);
                    if (!string.IsNullOrWhiteSpace(pipe.RDPSessionId))
                    {
                        rpcAppConnector.RestartRpcAppInSession(pipe.Name, Convert.ToInt32(pipe.RDPSessionId));
                    }
                    break;

                case CodecConnectionStatus.PROXYSERVERFAIL1017:
                    LogWriter.Info("Got Proxy Server Fail message from codec: " + pipe.Name);
                    if (isNetworkAvailable)
                    {
                        OnProxyServerFail(pipe);
                    }
                    break;

                case CodecConnectionStatus.INVALIDTOKEN1018:
                    LogWriter.Info("Got Invalid Token message from codec: " + pipe.Name);
                    OnInvalidTokenError(pipe);
                    break;

                case CodecConnectionStatus.ADMINCREDENTIAL1019:
                    LogWriter.Info("Got AdminCredential message from codec: " + pipe.Name);
                    startWaitforHelpDeskStartStatusThread(pipe.Name);
                    rpcAppConnector.ProcessAdminCredentialsReceived(pipe.AdminCredentials);
                    break;

                case CodecConnectionStatus.STICKYNOTES1020:
                    LogWriter.Info("Got start stickynotes message from codec: " + pipe.Name);
                    stickyNotesUtils.StartAndWritetoStickyNotesPipe(pipe, StickyNotesUtils.StickyNotesViewStatus.Add);
                    break;

            }

        }

        /// <summary>
        /// "1" enables printing for that viewer's sessions and installs the printer if missing. Any
        /// other value disables it and removes the printer once no pipe has printing on.
        /// </summary>
        private void OnRemotePrintNotified(string printEnabled, string fromMachineId)
        {
            namedPipe.SetRemotePrintStatus(printEnabled == "1", fromMachineId);
            if (printEnabled == "1")
            {
                if (!printingUtility.IsPrinterInstalled())
                {
                    printingUtility?.InstallUninstallPrinter(true, (int)lastActiveSessionId);
                }
            }
            else
            {
                checkforPrinterUninstall();
            }
        }

        private void checkforPrinterUninstall()
        {
            if (!namedPipe.AnyPrinterEnabled())
            {
                printingUtility?.InstallUninstallPrinter(false, (int)lastActiveSessionId);
            }
        }

        private void OnSetStartTimeReceived(Pipe pipe)
        {
            try
            {
                rpcSessionLog.SaveAccessLogData(pipe, pipe.Name);
                accessNotifierPipe.StartAndWritetoAccessPipe(pipe, true);
                UpdateHostStatus("2");
                UpdateHostSessionLogDetails(ToHostUpdateStatus(pipe.ViewerIP, dateToUtc(), string.Empty, (int)HostUpdateStatusMode.ViewerDetails));
            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception in OnSetStartTimeReceived: " + ex.Message);
            }
        }

        /// <summary>
        /// This runs only while the pipe is still registered, so once ClosePipeServer has removed
        /// it, a second close for the same pipe does nothing. ClosePipeServer must come before
        /// UpdateHostStatus("1"), which sends only when no pipe remains.
        /// ProcessAccessLogOnSessionLogout depends on ClosePipeServer removing the pipe from Pipes,
        /// or its loop never ends.
        /// </summary>
        private void OnCodecClosedReceived(Pipe pipe)
        {
            try
            {
                if (namedPipe.Any(pipe.Name))
                {
                    accessNotifierPipe.StartAndWritetoAccessPipe(pipe, false);
                    namedPipe.ClosePipeServer(pipe);
                    UpdateHostStatus("1");
                    pipe.EndTime = dateToUtc();
                    rpcSessionLog.SaveAccessLogData(pipe, pipe.Name);
                    UpdateHostSessionLogDetails(ToHostUpdateStatus(string.Empty, dateToUtc(), string.Empty, (int)HostUpdateStatusMode.ViewerSessionClose));
                    ProxyServerManager.Instance.RemoveActiveProxyServer(pipe.Name);

                    StartFileTransferLogChecking(pipe.Name);
                    deleteWhiteboardFile(pipe.Name);
                    // Sticky notes get Remove while other sessions remain and Disable when this
                    // was the last one.
                    stickyNotesUtils.StartAndWritetoStickyNotesPipe(pipe, namedPipe.Any() ? StickyNotesUtils.StickyNotesViewStatus.Remove: StickyNotesUtils.StickyNotesViewStatus.Disable);
                }

            }
            catch (Exception ex)
            {
                LogWriter.Info("Exception in OnCodecClosedReceived: " + ex.Message);
            }
        }

        private void startWaitforHelpDeskStartStatusThread(string pipeName)
        {
            new Thread(() => { waitforHelpDeskStartStatus(pipeName); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Polls every 500 ms, so setting isAppExit in Dispose ends the wait. OK stamps end times
        /// on all pipes before answering "1"; Cancel answers "0". The Global\ prefix makes the
        /// events visible across Windows sessions.
        /// </summary>
        private void waitforHelpDeskStartStatus(string pipeName)
        {
            try
            {
                bool createdNew = true;
                EventWaitHandle eventToSetok = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Ok", out createdNew);
                EventWaitHandle eventToSetcancel = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Cancel", out createdNew);

                WaitHandle[] waitHandles = new WaitHandle[2];
                waitHandles[0] = eventToSetok;
                waitHandles[1] = eventToSetcancel;

                while (!isAppExit)
                {
                    int i = WaitHandle.WaitAny(waitHandles, 500);
                    if (i == 0)
                    {
                        updateEndTimeOnReconnectAsAdmin();
                        LogWriter.Info("Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Ok event set");
                        namedPipe.WriteToPipe(pipeName, CalvaBexPerformanceGeneralCommands.ADMINCREDENTIALPROCESSOUTPUT2004, "1");
                        break;
                    }
                    else if (i == 1)
                    {
                        LogWriter.Info("Global\\HelpDeskPerformanceServiceUAC-SendAdmin-Cancel event set");
                        namedPipe.WriteToPipe(pipeName, CalvaBexPerformanceGeneralCommands.ADMINCREDENTIALPROCESSOUTPUT2004, "0");
                        break;
                    }
                }
                eventToSetok.Close();
                eventToSetcancel.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in wait for help desk start status event: " + ex.Message);
            }
        }

        /// <summary>
        /// Every open pipe gets an end time, not only the one that asked for admin credentials.
        /// </summary>
        private void updateEndTimeOnReconnectAsAdmin()
        {
            namedPipe.Pipes.ForEach(pipe =>
            {
                pipe.EndTime = dateToUtc();
                rpcSessionLog.SaveAccessLogData(pipe, pipe.Name);
            });
        }

        /// <summary>
        /// "2" is sent whenever it differs from the last status sent. "1" is sent only once no pipe
        /// remains, so closing one of two sessions sends nothing. The cache is emptied before the
        /// send and refilled only after a successful send, so a failed send is repeated on the next
        /// call. The lock covers the check only: the send is async void and finishes after the lock
        /// is released.
        /// </summary>
        private void UpdateHostStatus(string status)
        {
            try
            {
                lock (insessionLock)
                {
                    if (((status == "1" && !namedPipe.Any()) || status == "2") && inSessionStatus != status)
                    {
                        inSessionStatus = string.Empty;
                        UpdateHostSessionLogDetails(ToHostUpdateStatus(string.Empty, string.Empty, status, (int)HostUpdateStatusMode.HostStatus));
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception occured in UpdateHostStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Failover applies only to a pipe with a known proxy position; -1 means none is recorded,
        /// and nothing happens. The next proxy is recorded for the pipe before the codec is killed.
        /// The saved start params are then relaunched through ProcessStartHost with serverUrl
        /// removed, so getProxyServer goes to the nearest-proxy lookup for the machine id. The
        /// relaunch takes the viewer path, so authentication is skipped only if Sessionlist still
        /// holds the saved session key. Without a saved file, the proxy change is recorded but
        /// nothing restarts. With no further proxy, the viewer is told brokerNotReady.
        /// </summary>
        private async void OnProxyServerFail(Pipe pipe)
        {
            int currentPosition = ProxyServerManager.Instance.GetCurrentProxyPosition(pipe.Name);
            if (currentPosition != -1)
            {
                var detail = ProxyServerManager.Instance.GetNextNearestProxyServer(currentPosition);
                if (detail != null)
                {
                    ProxyServerManager.Instance.SetNextNearestProxyServer(pipe.Name, detail);

                    string fileName = startParamPath + "\\" + Path.GetFileName(pipe.Name) + ".txt";
                    ReceiveMessageModel data = LoadStartParams(fileName);
                    if (data != null)
                    {
                        LogWriter.Info("Restarting codec with new proxy server");
                        rpcAppConnector.TerminateRpcAppProcess(pipe.Name);

                        if (data.IsKeyExists("serverUrl"))
                        {
                            data.RemoveParam("serverUrl");
                        }

                        ProcessStartHost(data);
                    }
                }
                else
                {
                    ProxyServerManager.Instance.RemoveActiveProxyServer(pipe.Name);
                    await SendBrokerNotReadyStatus(pipe.FromMachineId, pipe.ToUserName);
                }
            }
        }

        private async void OnInvalidTokenError(Pipe pipe)
        {
            await SendInvalidTokenMessage(pipe.FromMachineId, pipe.ToUserName);
        }

        /// <summary>
        /// Always takes the first pipe and runs the normal close path on it until Pipes is empty.
        /// </summary>
        public void ProcessAccessLogOnSessionLogout()
        {
            int pipeCount = namedPipe.Pipes.Count;
            while (pipeCount != 0)
            {
                Pipe pipe = namedPipe.Pipes[0];
                pipe.CodecConnectionStatus = CodecConnectionStatus.HOSTCODECCLOSED1014;
                OnPipeNotified(pipe);
                pipeCount = namedPipe.Pipes.Count;
            }
        }



        /// <summary>
        /// Order matters: the connection type and end time calls need the LogSessionId that the
        /// start call sets. Each call is skipped while another is in progress for the pipe.
        /// </summary>
        private async void StartEndApiCall(Pipe pipe, string fileNameToDelete)
        {
            await updateStartTimeAsync(pipe);
            await updateConnectionTypeAsync(pipe);
            await updateEndTimeAsync(pipe, fileNameToDelete);
        }

        /// <summary>
        /// Runs once per pipe: it needs a start time and a host name, and no LogSessionId yet. With
        /// no host IP it returns false and sends nothing. On success the session id goes to the
        /// pipe, the viewer and the codec.
        /// </summary>
        private async Task<bool> updateStartTimeAsync(Pipe pipe)
        {
            bool isApiCalledSuccess = false;
            try
            {
                if (!pipe.ApiCallInProgress && !string.IsNullOrWhiteSpace(pipe.StartTime) && !string.IsNullOrWhiteSpace(pipe.HostName) && string.IsNullOrWhiteSpace(pipe.LogSessionId))
                {
                    if (!IsHostIPNotBlank(pipe))
                    {
                        return isApiCalledSuccess;
                    }
                    rpcSessionLog.MarkApiCallProgress(pipe, true);
                    var input = new LogStartTimeInput();
                    input.UserName = ConnectionData.GetTokenOwner();
                    input.HostName = pipe.HostName;
                    input.ViewerIP = pipe.ViewerIP;
                    input.StartTime = pipe.StartTime;
                    input.Latency = pipe.Latency.ToString();
                    input.ProxyServer = pipe.ProxyServer;
                    input.MachineID = ConnectionData.MachineID;
                    input.ViewerType = getViewerType(pipe.RemoteOS);
                    input.ConnectionType = pipe.ConnectionType;
                    input.IsPerformanceSession = 1;
                    input.HostIP = pipe.HostIP;

                    CancellationToken cancellationToken = GetCancellationToken();

                    try
                    {
                        var response = await CommunicationManager.Instance.UpdateStartTimeAsync(input, cancellationToken);
                        if (response != null && response.IsSuccess())
                        {
                            var successResponse = response as SuccessResponse;
                            LogStartTimeResponse logStartTimeResponse = successResponse.GetResponse<LogStartTimeResponse>();
                            string sessionId = logStartTimeResponse.LogSesionID;
                            pipe.LogSessionId = sessionId;
                            namedPipe.SetLogSessionId(pipe, sessionId);

                            passSessionIdToViewer(pipe, sessionId);
                            rpcSessionLog.MarkApiCallProgress(pipe, false);

                            namedPipe.WriteToPipe(pipe.Name, CalvaBexPerformanceGeneralCommands.LOGSESSIONID2001, pipe.LogSessionId);
                            isApiCalledSuccess = true;
                            LogWriter.Info("For the machine " + ConnectionData.MachineID + " Start time: " + pipe.StartTime + " LogSesionId " + logStartTimeResponse.LogSesionID + " received as response from updateStartTime api");
                        }
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                    }
                    catch (Exception ex)
                    {
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                        LogWriter.Error("Exception in updateStartTime api call: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                rpcSessionLog.MarkApiCallProgress(pipe, false);
                LogWriter.Error("Exception in updateStartTime api call: " + ex.Message);
            }

            return isApiCalledSuccess;
        }

        /// <summary>
        /// A blank or non-numeric remoteOS counts as OT_WIN.
        /// </summary>
        private int getViewerType(string remoteOS)
        {
            int osNumber;
            if (!string.IsNullOrWhiteSpace(remoteOS) && int.TryParse(remoteOS, out osNumber))
            {
                return CalvaBex_OS_Info.GetOS_Type(osNumber);
            }
            return (int)CalvaBex_OS_Info.OS_TYPE.OT_WIN;
        }

        private async void passSessionIdToViewer(Pipe pipe, string sessionId)
        {
            LogWriter.Debug("Passed sessionId to Viewer with machine Id : " + pipe.FromMachineId + " and username: " + pipe.ToUserName);

            var sendData = new SendMessageModel();
            sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
            sendData.message_details = new MessageDetails();
            sendData.to_machine_id = pipe.FromMachineId;
            sendData.to_username = pipe.ToUserName;

            sendData.message_details.Set("passSessionId", new Dictionary<string, string>
                    {
                        { "sessionId", sessionId }
                    });

            string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
            LogWriter.Info("Websocket Host sending respose msg to viewer: " + sendMsg);
            await commManager.Send(sendMsg);

            LogWriter.Debug("Passed sessionId to Viewer: " + sessionId);
        }

        /// <summary>
        /// The saved access log is deleted only after a successful call and kept otherwise. Always
        /// returns true.
        /// </summary>
        private async Task<bool> updateEndTimeAsync(Pipe pipe, string fileNameToDelete)
        {
            bool isDone = true;
            try
            {
                if (!pipe.ApiCallInProgress && !string.IsNullOrWhiteSpace(pipe.LogSessionId) && !string.IsNullOrWhiteSpace(pipe.EndTime))
                {
                    rpcSessionLog.MarkApiCallProgress(pipe, true);
                    var input = new LogEndTimeInput();

                    input.EndTime = pipe.EndTime;
                    input.Latency = pipe.Latency.ToString();
                    input.LogSesionID = pipe.LogSessionId;

                    CancellationToken cancellationToken = GetCancellationToken();

                    try
                    {
                        var response = await CommunicationManager.Instance.UpdateEndTimeAsync(input, cancellationToken);
                        if (response != null && response.IsSuccess())
                        {
                            rpcSessionLog.DeleteAccessLogData(fileNameToDelete);
                            LogWriter.Info("For the machine " + ConnectionData.MachineID + " api updateEndTime called with LogSesionId " + pipe.LogSessionId);
                        }
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                    }
                    catch (Exception ex)
                    {
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                        LogWriter.Error("Exception in updateEndTime api call: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                rpcSessionLog.MarkApiCallProgress(pipe, false);
                LogWriter.Error("Exception in updateEndTime api call: " + ex.Message);
            }
            return isDone;
        }

        private async Task updateEndTimeBrowserIdAsync(Pipe pipe, HostHelpDeskSettings hdSettings)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(pipe.BrowserId))
                {
                    var input = new LogEndTimeBrowserInput();
                    input.Token = ConnectionData.Token;
                    input.TokenOwner = !string.IsNullOrWhiteSpace(ConnectionData.TokenOwner) ? ConnectionData.TokenOwner : ConnectionData.UserName;
                    input.Username = pipe.ToUserName;
                    input.ConnectionId = hdSettings.ConnectionId;
                    input.BrowserId = pipe.BrowserId;
                    input.SessionId = pipe.LogSessionId;
                    CancellationToken cancellationToken = GetCancellationToken();
                    var response = await CommunicationManager.Instance.UpdateEndTimeBrowserAsync(input, cancellationToken);
                    if (response != null && response.IsSuccess())
                    {
                        LogWriter.Info("For the machine " + ConnectionData.MachineID + " api updateEndTimeBrowser called with LogSesionId " + pipe.LogSessionId);
                    }
                    else
                    {
                        LogWriter.Info("For the machine " + ConnectionData.MachineID + " api updateEndTimeBrowser failed");
                    }
                }
                else
                {
                    LogWriter.Info("For the machine " + ConnectionData.MachineID + " not proceeding with BrowserId api as BrowserId received blank from viewer ");
                }

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in updateEndTimeBrowserIdAsync: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs only when the session log reports a changed connection type; the flag is cleared
        /// only after a successful call.
        /// </summary>
        private async Task<bool> updateConnectionTypeAsync(Pipe pipe)
        {
            bool isDone = true;
            try
            {
                if (!pipe.ApiCallInProgress && rpcSessionLog.IsConnectionTypeChanged(pipe))
                {
                    rpcSessionLog.MarkApiCallProgress(pipe, true);
                    var input = new LogConnectionTypeInput();

                    input.SessionLogId = pipe.LogSessionId;
                    input.ConnectionType = pipe.ConnectionType;
                    input.Username = ConnectionData.UserName;

                    CancellationToken cancellationToken = GetCancellationToken();

                    try
                    {
                        var response = await CommunicationManager.Instance.UpdateConnectionTypeAsync(input, cancellationToken);
                        if (response != null && response.IsSuccess())
                        {
                            pipe.CanProceedWithConnectionTypeApi = false;
                            LogWriter.Debug("For the machine " + ConnectionData.MachineID + " api updateConnectionType called with LogSesionId " + pipe.LogSessionId);
                        }
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                    }
                    catch (Exception ex)
                    {
                        rpcSessionLog.MarkApiCallProgress(pipe, false);
                        LogWriter.Error("Exception in updateConnectionType api call: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                rpcSessionLog.MarkApiCallProgress(pipe, false);
                LogWriter.Error("Exception in updateConnectionType api call: " + ex.Message);
            }
            return isDone;
        }

        /// <summary>
        /// Fills a blank pipe HostIP from the public address when one is known; returns false when
        /// neither is set.
        /// </summary>
        private bool IsHostIPNotBlank(Pipe pipe)
        {
            if (string.IsNullOrWhiteSpace(pipe.HostIP))
            {
                if (!string.IsNullOrWhiteSpace(HostPublicIPAddress))
                {
                    pipe.HostIP = HostPublicIPAddress;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only sessions that have a start time get an end time.
        /// </summary>
        public void SetAccessLogDataOnLogoff()
        {
            try
            {
                LogWriter.Debug("SetAccessLogDataOnSessionEnd start");
                foreach (Pipe pipe in namedPipe.Pipes)
                {
                    if (!string.IsNullOrWhiteSpace(pipe.StartTime))
                    {
                        pipe.EndTime = dateToUtc();
                        LogWriter.Info("Saving access log on shut down");
                        rpcSessionLog.SaveAccessLogData(pipe, pipe.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in LaunchRpcAppsOnRestart: " + ex.Message);
            }
            LogWriter.Debug("SetAccessLogDataOnSessionEnd end");
        }

        /// <summary>
        /// A new machine id gets a pipe server, and if printing is enabled the printer is installed
        /// here. A known id, as after a relaunch, only restarts its pipe thread. The installed
        /// check runs in both cases.
        /// </summary>
        private void OnCodecStartNotified(RpcAppStartParam param)
        {
            Pipe pipeItem = namedPipe.GetPipeItem(param.MachineId);
            if (pipeItem == null)
            {
                LogWriter.Info("Adding new pipe item for machine: " + param.MachineId);
                namedPipe.StartPipeServer(param);
                if (param.AppFeatures.EnableRemotePrint)
                {
                    LogWriter.Info("Printer install checking triggered");
                    printingUtility?.InstallUninstallPrinter(true, (int)lastActiveSessionId);
                    printingUtility?.CheckforPrinterInstalled();
                }
                else
                {
                    LogWriter.Info("Not proceeding with install printer as printer is not enabled for this user");
                }
            }
            else
            {
                namedPipe.StartPipeThread(pipeItem);
                LogWriter.Info("Pipe already exists with: " + param.MachineId);
            }
            if (param.AppFeatures.EnableRemotePrint)
            {
                printingUtility?.CheckforPrinterInstalled();
            }
        }

        /// <summary>
        /// A normal process exit goes through the same close path as the codec's close message.
        /// </summary>
        private void ProcessCodecClosefromExitEvent(string machineId)
        {
            try
            {
                Pipe pipeItem = namedPipe.GetPipeItem(machineId);
                if (pipeItem != null)
                {
                    LogWriter.Info("Inside ProcessCodecClosefromExitEvent");
                    pipeItem.CodecConnectionStatus = CodecConnectionStatus.HOSTCODECCLOSED1014;
                    OnPipeNotified(pipeItem);
                }
                else
                {
                    LogWriter.Info("Inside ProcessCodecClosefromExitEvent - Pipe object not exists");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception while Process Codec Close from ExitEvent: " + ex.Message);
            }
        }

        /// <summary>
        /// The fraction of a second is dropped, not rounded, and no zone marker is written.
        /// </summary>
        private string dateToUtc()
        {
            DateTime dateTime = DateTime.Now;
            dateTime = dateTime.ToUniversalTime();
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private async Task SendBrokerNotReadyStatus(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("brokerNotReady", new Dictionary<string, string>
                          {
                          });
                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendBrokerNotReadyStatus: " + ex.Message);
            }
        }

        private async Task SendInvalidTokenMessage(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("invalidToken", new Dictionary<string, string>
                          {
                          });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in SendBrokerNotReadyStatus: " + ex.Message);
            }
        }

        public void CloseAccessPipe()
        {
            accessNotifierPipe.CloseAccessPipe();
        }

        public void StartStopAccessNotifier()
        {
            if (StorageFactory.DefaultStorage.GetFeatures().ShowAccessDetails)
            {
                namedPipe.Pipes.ForEach(pipe =>
                {
                    accessNotifierPipe.StartAndWritetoAccessPipe(pipe, true);
                });
            }
            else
            {
                accessNotifierPipe.ClosePipe();
            }
        }

        /// <summary>
        /// The viewer is told first when the pipe is known; the abort event is set either way.
        /// </summary>
        private async void SetCodecExitEvent(string machineId)
        {
            try
            {
                Pipe pipeItem = namedPipe.GetPipeItem(machineId);
                if (pipeItem != null)
                {
                    LogWriter.Info("calling SendCodecViewerExitEvent with mach: ");
                    await SendCodecViewerExitEvent(pipeItem.FromMachineId, pipeItem.ToUserName);
                }
                else
                {
                    LogWriter.Info("pipe not found in SetCodecExitEvent");
                }
                setCodecAbortEvent(machineId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in setting the event named: ExitCodecAbort_host " + ex.Message);
            }
        }

        /// <summary>
        /// Opens or creates a machine-wide named event and signals it once. It is auto-reset, so
        /// one waiter is released. If no process holds a handle, the event is destroyed when this
        /// handle closes and the signal is lost.
        /// </summary>
        private void setCodecAbortEvent(string machineId)
        {

            string eventname = "Global\\ExitCodecAbort_host_" + machineId;
            EventWaitHandle eventToSetaborthost = new EventWaitHandle(false, EventResetMode.AutoReset, eventname);
            eventToSetaborthost.Set();
            eventToSetaborthost.Close();
            LogWriter.Info("Code exit event set with event name: " + eventname);
        }

        private async Task SendCodecViewerExitEvent(string toId, string toUserName)
        {
            try
            {
                var sendData = new SendMessageModel();
                sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
                sendData.message_details = new MessageDetails();
                sendData.to_machine_id = toId;
                sendData.to_username = toUserName;

                sendData.message_details.Set("codecViewerExit", new Dictionary<string, string>
                          {
                          });

                string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
                LogWriter.Info("Websocket Host sending respose msg to viewer: " + sendMsg);
                await commManager.Send(sendMsg);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in CodecViewerExit: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the codec session and closes the chat server for the same machine id.
        /// </summary>
        public void OnAccessPipeNotified(string machineId)
        {
            SetCodecExitEvent(machineId);
            rpcAppChatConnector.CloseApp(machineId + "_Chat");
        }

        public void SetShowAccessDetails(bool showAccessDetails)
        {
            isShowAccessDetails = showAccessDetails;
        }

        public bool GetShowAccessDetails()
        {
            return isShowAccessDetails;
        }

        /// <summary>
        /// Success deletes the local record; a failed reply or an exception puts it back on the
        /// queue.
        /// </summary>
        private async void UpdateFileTransferAsync(FileTransferLog fileTransferLog)
        {
            var input = new LogFileTransfer();
            CancellationToken cancellationToken = GetCancellationToken();
            input.SessionId = fileTransferLog.session_id;
            input.Token = fileTransferLog.token;
            input.ProxyTopic = fileTransferLog.proxy_topic;
            input.Files = FileDetail.ToList(fileTransferLog.files);
            try
            {
                var response = await CommunicationManager.Instance.UpdateFileTransferAsync(input, cancellationToken);
                if (response != null && response.IsSuccess())
                {
                    fileTransferLogUtil.DeleteLogData(fileTransferLog.fileName);
                }
                else
                {
                    fileTransferLogUtil.AddtoQueue(new List<FileTransferLog> { fileTransferLog });
                }
            }
            catch (Exception ex)
            {
                fileTransferLogUtil.AddtoQueue(new List<FileTransferLog> { fileTransferLog });
                LogWriter.Error("Exception in UpdateFileTransferAsync api call: " + ex.Message);
            }
        }

        /// <summary>
        /// The log is read two seconds later on the thread pool; the caller does not wait.
        /// </summary>
        public void StartFileTransferLogChecking(string machineId)
        {
            Task.Delay(2000).ContinueWith(x =>
            {
                fileTransferLogUtil.ProcessFileTransferLog(machineId);
            });
        }

        /// <summary>
        /// The permission prompt applies only to viewer-originated starts not yet granted, when
        /// IsPermissionNeeded says so and the machine id does not hold the sent session key. If the
        /// session is not unlocked, or is unlocked with RequestExpiryMode 3, the prompt app starts
        /// and the viewer is told permission is needed. Unlocked with mode 1 is answered as no
        /// action, without a prompt. Any other unlocked case falls through and launches. A grant
        /// re-enters here with isPermissionGranted true.
        /// </summary>
        private async void startCodecFTUApp(ReceiveMessageModel receiveData, bool bSendMsgToViewer, bool isPermissionGranted = false)
        {
            HostAccessControlSettings hostAccessControlSettings = StorageFactory.DefaultStorage.GetAccessControlSettings();
            if (bSendMsgToViewer && !isPermissionGranted && permissionUtil.IsPermissionNeeded(hostAccessControlSettings))
            {
                Dictionary<string, string> startParams = receiveData.getParams();
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");
                string sessionKey = ReceiveMessageModel.GetStringParam(startParams, "sessionKey", "");
                if (!isSessionExists(machineId, sessionKey))
                {
                    if (WindowsUtil.GetSessionLockState(Convert.ToUInt32(lastActiveSessionId)) != WindowsUtil.LockState.Unlocked || (WindowsUtil.GetSessionLockState(Convert.ToUInt32(lastActiveSessionId)) == WindowsUtil.LockState.Unlocked && hostAccessControlSettings.RequestExpiryMode == 3))
                    {
                        permissionUtil.StartPermissionApp(receiveData);
                        await SendRequestPermissionCommand(receiveData, (int)CalvaBexPerformanceCodecCommands.REQUESTPERMISSIONNEEDED1005);
                        return;
                    }
                    else if (WindowsUtil.GetSessionLockState(Convert.ToUInt32(lastActiveSessionId)) == WindowsUtil.LockState.Unlocked && hostAccessControlSettings.RequestExpiryMode == 1)
                    {
                        OnRequestPermissionCompleted(new RequestPermissionPipe()
                        {
                            PermissionType = ((int)CalvaBexPerformanceCodecCommands.NOACTION1002).ToString(),
                            ReceiveMessageData = receiveData
                        });
                        return;
                    }
                }
                LogWriter.Info("Permission flow completed");
            }

            Dictionary<string, string> startFTUAppParams = receiveData.getParams();
            string machineIdCodec = ReceiveMessageModel.GetStringParam(startFTUAppParams, "machineId", "");
            string sessionKeyCodec = ReceiveMessageModel.GetStringParam(startFTUAppParams, "sessionKey", "");
            string isAuthNeeded = ReceiveMessageModel.GetStringParam(startFTUAppParams, "enableAuth", "");
            string encryptKeySelectMode = ReceiveMessageModel.GetStringParam(startFTUAppParams, "encryptKeySelectMode", null);

            ProxyServerModel proxyServer = getProxyServer(startFTUAppParams, machineIdCodec);

            string domainName = proxyServer?.Domain ?? string.Empty;

            // Routing depends only on fileTransferAuth in the message, not on which command
            // arrived; without it, a startFTUServer request takes the codec path.
            if (ReceiveMessageModel.GetBoolParam(startFTUAppParams, "fileTransferAuth", false))
            {
                await startFTUServer(receiveData, machineIdCodec, domainName, sessionKeyCodec, startFTUAppParams);
            }
            else
            {
                startCodecHost(receiveData, bSendMsgToViewer, startFTUAppParams, machineIdCodec, proxyServer, domainName, isAuthNeeded, sessionKeyCodec, encryptKeySelectMode);
            }
        }

        /// <summary>
        /// A serverUrl param, which saved start params carry after a launch, wins over the
        /// nearest-proxy lookup. The model built from it carries only Domain, so UseSSL and
        /// ResponseTime keep their defaults.
        /// </summary>
        private ProxyServerModel getProxyServer(Dictionary<string, string> startParams, string machineId)
        {
            ProxyServerModel proxyServer = null;
            string domainName = ReceiveMessageModel.GetStringParam(startParams, "serverUrl", "");
            if (string.IsNullOrWhiteSpace(domainName))
            {
                proxyServer = ProxyServerManager.Instance.GetNearestProxyServer(machineId);
            }
            else
            {
                proxyServer = new ProxyServerModel() { Domain = domainName };
            }
            return proxyServer;
        }

        private async Task SendRequestPermissionCommand(ReceiveMessageModel receiveData, int status)
        {
            var sendData = new SendMessageModel();
            sendData.message_type = WebSocketDef.MESSAGE_TYPE__MESSAGE_TO;
            sendData.message_details = new MessageDetails();
            sendData.to_machine_id = receiveData.from_machine_id;
            sendData.to_username = receiveData.getReplyToUserName();

            sendData.message_details.Set("requestPermissionNeeded", new Dictionary<string, string>
                          {
                              { "permissionStatus", status.ToString() }
                          });

            string sendMsg = Newtonsoft.Json.JsonConvert.SerializeObject(sendData);
            LogWriter.Debug("Websocket Host sending respose msg to viewer: " + sendMsg);
            await commManager.Send(sendMsg);
        }

        /// <summary>
        /// A grant launches, and NOACTION1002 is answered with NOACTION1006. Any other result still
        /// launches when RequestExpiryMode is 3; otherwise the viewer gets -1.
        /// </summary>
        private async void OnRequestPermissionCompleted(RequestPermissionPipe pipe)
        {
            if (pipe.PermissionType == ((int)CalvaBexPerformanceCodecCommands.PERMISSIONGRANTED1001).ToString())
            {
                startCodecFTUApp(pipe.ReceiveMessageData, true, true);
            }
            else if (pipe.PermissionType == ((int)CalvaBexPerformanceCodecCommands.NOACTION1002).ToString())
            {
                await SendRequestPermissionCommand(pipe.ReceiveMessageData, (int)CalvaBexPerformanceCodecCommands.NOACTION1006);
            }
            else if (StorageFactory.DefaultStorage.GetAccessControlSettings().RequestExpiryMode == 3)
            {
                startCodecFTUApp(pipe.ReceiveMessageData, true, true);
            }
            else
            {
                await SendRequestPermissionCommand(pipe.ReceiveMessageData, -1);
            }
        }

        private void OnWhiteboardPipeNotified(string machineId)
        {
            whiteboardUtil.StartStopWhiteboard(machineId);
        }

        public void DisableSafeModeReboot(int sessionToUse)
        {
            try
            {
                string uniqueId = "C380E59A-4724-4107-9654-D7005E892675";

                string arg = "\"" + SystemUtils.GetRpcUtilityAppPath() + "\" " + uniqueId;
                int pId = 0;
                bool status = false;

                // A negative session id launches through Launch; any other value launches in that
                // session.
                if (sessionToUse < 0)
                {
                    status = ProcessAsUser.Launch(arg, out pId, 0x0005);
                }
                else
                {
                    status = ProcessAsUser.LaunchInSession(arg, sessionToUse, out pId, 0x0005);
                }

                if (status)
                {
                    LogWriter.Debug("DisableSafeModeReboot utility started successfully.");
                }
                else
                {
                    LogWriter.Error("Error launching DisableSafeModeReboot utility.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception while starting DisableSafeModeReboot utility: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank logPath is ignored; machineId may be blank.
        /// </summary>
        public void UploadHostLog(ReceiveMessageModel receiveData)
        {

            try
            {
                LogWriter.Debug("upload host log start");

                Dictionary<string, string> startParams = receiveData.getParams();
                string logPath = ReceiveMessageModel.GetStringParam(startParams, "logPath", "");
                string machineId = ReceiveMessageModel.GetStringParam(startParams, "machineId", "");

                if (string.IsNullOrWhiteSpace(logPath))
                {
                    return;
                }

                new S3CompatibleLogUploader().UploadHostLog(logPath, machineId);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in processing upload host log: " + ex.Message);
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, but a missing directory raises an
        /// exception, which is logged.
        /// </summary>
        private void deleteWhiteboardFile(string machineid)
        {
            try
            {
                File.Delete(whiteboardPath + "\\" + Path.GetFileName(machineid) + ".txt");
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed to delete white board file : Machine Id - " + machineid + ", Error - " + ex.Message);
            }
        }

        private void waitforHelpDeskCleanup()
        {
            try
            {
                bool createdNew = true;
                EventWaitHandle eventHandleToWait = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\HelpDeskPerformanceService-Exit", out createdNew, rpcAppConnector.GetEventWaitHandleSecurity());
                WaitHandle[] waitHandles = new WaitHandle[1];
                waitHandles[0] = eventHandleToWait;
                while (!isAppExit)
                {
                    int i = WaitHandle.WaitAny(waitHandles, 1000);
                    if (i == 0)
                    {
                        string launchPerfMinArgs = "appMode=host launchMode=stop";
                        System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpDeskPerformanceLauncher.exe"), launchPerfMinArgs);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in waitforHelpDeskCleanup: " + ex.Message);
            }
        }

        private void setEvent(string eventName)
        {
            try
            {
                EventWaitHandle eventToEnd = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                eventToEnd.Set();
                eventToEnd.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in setting the event " + eventName + ": " + ex.Message);
            }
        }


        private void waitforHelpDeskCloseConnectionThread()
        {
            new Thread(waitforHelpDeskCloseConnection) { IsBackground = true }.Start();
        }

        private void waitforHelpDeskCloseConnection()
        {
            try
            {
                bool createdNew = true;
                EventWaitHandle eventHandleToWait = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCHDCloseConnection", out createdNew, rpcAppConnector.GetEventWaitHandleSecurity());
                WaitHandle[] waitHandles = new WaitHandle[1];
                waitHandles[0] = eventHandleToWait;
                while (!isAppExit)
                {
                    int i = WaitHandle.WaitAny(waitHandles, 500);
                    if (i == 0)
                    {
                        namedPipe.Pipes.ForEach(pipe =>
                        {
                            SetCodecExitEvent(pipe.Name);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in waitforHelpDeskCloseConnection: " + ex.Message);
            }
        }

        public void StartAccessLogChecking()
        {
            rpcSessionLog.DeleteOldAccessLog();
            rpcSessionLog.StartAccessLogChecking();
        }
    }
}
