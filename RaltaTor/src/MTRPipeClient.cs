/*
 * Keeps a named-pipe connection open to the local server "SkypePluginServer" on a worker thread,
 * for as long as room control or camera control is enabled. Each pass of the worker loop creates
 * the pipe and retries Connect until it succeeds. It then sends a Connect JSON message and reads
 * whole UTF-16 messages, dispatching each by its "message" field to the public events. When the
 * pipe drops, the loop closes it and starts over. The two enable properties start or stop the
 * worker through UpdatePipeState, and pipeLock makes writes and the closing of the pipe wait for
 * each other.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace RaltaTor
{
    /// <summary>
    /// Class to handle communication between the windows client and the RaltaTor Connect app
    /// </summary>
    public class MTRPipeClient
    {
        #region FIELDS

        /// <summary>
        /// "." names the local machine.
        /// </summary>
        private string serverName = ".";
        /// <summary>
        /// Replaced on every connection attempt and set to null once closed. SendMessage and Stop
        /// also touch it from other threads, which is why they use pipeLock.
        /// </summary>
        private NamedPipeClientStream pipeClient;
        // Guards the pipeClient null check and write against the close and null of the worker
        // thread and Stop.
        private readonly object pipeLock = new object();
        private Thread workerThread;
        /// <summary>
        /// False from the start of each attempt until the server replies "Connected"; it gates
        /// SendRequestShowPluginMessage.
        /// </summary>
        private bool isMTRConnected;
        /// <summary>
        /// These events are raised on the worker thread, so subscribers run there.
        /// </summary>
        public event Action<bool> EventConnected;
        public event Action EventShowPlugin;
        public event Action EventHidePlugin;
        public event Action EventExitApp;

        // User-controllable flags.  Two flags so we can independently track which features
        // are turned on; the pipe connection only runs when at least one of them is true.
        private bool roomControlEnabled;
        private bool cameraControlEnabled;

        public bool RoomControlEnabled
        {
            get => roomControlEnabled;
            set
            {
                // Setting the same value again does nothing: no log entry and no start or stop.
                if (roomControlEnabled == value)
                    return;
                roomControlEnabled = value;
                Logger.Log($"RoomControlEnabled Changed-> Enabled:{roomControlEnabled}");
                // For example, enabling room control while camera control is off starts the
                // worker; disabling room control later while camera control is on leaves the
                // worker running.
                UpdatePipeState();
            }
        }

        public bool CameraControlEnabled
        {
            get => cameraControlEnabled;
            set
            {
                if (cameraControlEnabled == value)
                    return;
                cameraControlEnabled = value;
                Logger.Log($"CameraControlEnabled Changed-> Enabled:{cameraControlEnabled}");
                UpdatePipeState();
            }
        }

        // Starts the connection thread when either feature is enabled (and the thread isn't
        // already running); stops it when both have been disabled.
        private void UpdatePipeState()
        {
            bool shouldRun = roomControlEnabled || cameraControlEnabled;
            Logger.Log($"UpdatePipeState-> RoomControl:{roomControlEnabled} CameraControl:{cameraControlEnabled} ShouldRun:{shouldRun}");

            if (shouldRun)
            {
                // A worker that has returned after both flags went off has IsAlive false, so a new
                // one is started in its place.
                if (workerThread == null || !workerThread.IsAlive)
                    Start();
            }
            else
            {
                if (workerThread != null && workerThread.IsAlive)
                    Stop();
            }

        }

        #endregion

        #region METHODS

        public void Start()
        {
            try
            {
                // Start itself does not check for a running worker; UpdatePipeState makes that
                // check before calling it.
                workerThread = new Thread(PipeThread);
                workerThread.Start();
                Logger.Log("MTRPipeClient-> Start");
            }
            catch (Exception ex)
            {
                Logger.Log(ex, false);
            }
        }

        public void PipeThread()
        {
            Logger.Log("MTRPipeClient-> PipeThread");

            // Each pass is one full connection: create, connect, handshake, read until disconnect,
            // close.
            while (true)
            {
                // Exit cleanly when both features have been disabled; UpdatePipeState will
                // kick the thread back off when either is re-enabled.
                if (!roomControlEnabled && !cameraControlEnabled)
                {
                    Thread.Sleep(500);
                    // Returning ends the thread, which lets UpdatePipeState start a fresh one
                    // later.
                    return;
                }

                try
                {
                    // Reset so that no RequestShowPlugin is written on the new pipe before its
                    // handshake completes.
                    isMTRConnected = false;
                    Logger.Log("Attempting to connect to MTR");
                    pipeClient = new NamedPipeClientStream(serverName, "SkypePluginServer",
                        PipeDirection.InOut, PipeOptions.Asynchronous);

                    // If both flags go off while it retries, EstablishConnection breaks out
                    // unconnected. Setting ReadMode then throws, the catch below logs it, the pipe
                    // is closed, and the next pass returns.
                    EstablishConnection();

                    Logger.Log("Connected, sending Connect request message");
                    SendConnectMessage(); // send inform controller connect request

                    Logger.Log("Listening for messages from MTR");
                    // Returns only after the pipe reports it is disconnected.
                    HandleCommunication();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, false);
                }
                // The close happens under the lock, so SendMessage on another thread never writes
                // to a pipe that is being closed.
                lock (pipeLock)
                {
                    if (pipeClient != null)
                    {
                        pipeClient.Close();
                        pipeClient = null;
                        Logger.Log("Connection to MTR closed");
                    }
                }
                isMTRConnected = false;
            }
        }
        #region PIPE COMMUNICATION

        private void HandleCommunication()
        {
            do
            {
                try
                {
                    StringBuilder request = ReadClientMessage();
                    // An error in one message, such as invalid JSON, is logged, and reading
                    // continues while the pipe is connected.
                    HandleClientMessage(request);
                }
                catch (Exception ex)
                {
                    Logger.Log("Exception while handling message: " + ex.Message);
                    Logger.Log(ex, false);
                }
            } while (pipeClient.IsConnected);

            Logger.Log("Connection to MTR closed");
        }

        private void HandleClientMessage(StringBuilder messageBuilder)
        {
            // An empty read, such as one made at disconnect, produces no parse and no dispatch.
            if (messageBuilder.Length > 0)
            {
                Logger.Log("Received message: " + messageBuilder.ToString());
                JsonDocument doc = JsonDocument.Parse(messageBuilder.ToString());
                HandleMessage(doc.RootElement);
            }
        }

        /// <summary>
        /// read the response from the client
        /// </summary>
        /// <returns></returns>
        private StringBuilder ReadClientMessage()
        {
            var message = new StringBuilder();
            var buffer = new byte[4096];

            // Reads continue until IsMessageComplete, so long messages build up over several
            // reads: 10000 bytes arrive as 4096 + 4096 + 1808.
            do
            {
                if (pipeClient == null || !pipeClient.IsConnected)
                    break;
                // Read blocks until data arrives. At disconnect it returns 0 and adds nothing to
                // the message.
                int bytesRead = pipeClient.Read(buffer, 0, buffer.Length);
                message.Append(Encoding.Unicode.GetString(buffer, 0, bytesRead));
            } while (pipeClient != null && (pipeClient.IsConnected && !pipeClient.IsMessageComplete));

            return message;
        }

        private void EstablishConnection()
        {
            do
            {
                if (!roomControlEnabled && !cameraControlEnabled)
                    break;
                try
                {
                    // Connect() has no timeout, so the flag check above runs only after a call
                    // returns or throws.
                    pipeClient.Connect();
                    Logger.Log("MTRPipeClient-> EstablishConnection Connected with Device !!!");
                }
                catch (Exception ex)
                {
                    Logger.Log("Connect exception: " + ex.Message);
                }
            } while (!pipeClient.IsConnected);

            // Message read mode is what makes IsMessageComplete meaningful in ReadClientMessage.
            pipeClient.ReadMode = PipeTransmissionMode.Message;
        }
        private void SendConnectMessage()
        {
            Logger.Log("MTRPipeClient-> SendConnectMessage");
            if (!isMTRConnected)
            {
                // Serializes to a JSON object with message "Connect" and protocolVersion 1.
                var jmessage = new JsonObject
                {
                    ["message"] = JsonValue.Create("Connect"),
                    ["protocolVersion"] = JsonValue.Create(1)
                };
                SendMessage(jmessage);
            }
        }

        /// <summary>
        /// Send request a request to MTR to show or hide the plugin
        /// </summary>
        /// <param name="show"></param>
        public void SendRequestShowPluginMessage(bool show = true)
        {
            // Only send requests after the server has acknowledged Connect and replied with "Connected".
            if (isMTRConnected)
            {
                // After the handshake HandleMessage calls this with show set to false, which
                // produces message "RequestShowPlugin" with show false.
                var jmessage = new JsonObject
                {
                    ["message"] = JsonValue.Create("RequestShowPlugin"),
                    ["show"] = JsonValue.Create(show)
                };
                SendMessage(jmessage);
            }
        }

        private void SendMessage(JsonObject jsonMessage)
        {
            lock (pipeLock)
            {
                // When no pipe exists, between connections or after Stop, the message is dropped
                // without an error.
                if (jsonMessage != null && pipeClient != null)
                {
                    var message = jsonMessage.ToString();

                    Logger.Log("MTRPipeClient-> SendMessage: " + message);

                    // Sent as UTF-16 with no length prefix or terminator, the same encoding
                    // ReadClientMessage decodes.
                    byte[] messageBytes = Encoding.Unicode.GetBytes(message);
                    pipeClient.Write(messageBytes, 0, messageBytes.Length);
                    pipeClient.Flush();
                }
            }
        }

        /// <summary>
        /// handles messages received from our DalviVel
        /// </summary>
        /// <param name="rootElement"></param>
        private void HandleMessage(JsonElement rootElement)
        {
            Logger.Log("MTRPipeClient-> HandleMessage");
            if (rootElement.TryGetProperty("message", out JsonElement jsonTypeElement))
            {
                // GetString returns null for a JSON null and throws for non-string values;
                // HandleCommunication catches and logs that exception.
                string messageType = jsonTypeElement.GetString();
                if (messageType != null)
                {
                    Logger.Log("MTRPipeClient-> HandleMessage ==>" + messageType);
                    // Message types not listed here are ignored.
                    switch (messageType)
                    {
                        case "Connected":
                            {
                                // The flag is set before the request goes out, so
                                // SendRequestShowPluginMessage passes its check and sends right
                                // after the handshake.
                                isMTRConnected = true;
                                EventConnected.Invoke(isMTRConnected);

                                SendRequestShowPluginMessage(false);
                                break;
                            }
                        case "ShowPlugin":
                            EventShowPlugin.Invoke();
                            break;
                        case "PluginHidden":
                            EventHidePlugin.Invoke();
                            break;
                        case "ExitApp":
                            EventExitApp.Invoke();
                            break;
                    }
                }
                else
                    Logger.Log("HandleMessage: no message type field found. MessageType:" + messageType);
            }
            else
                Logger.Log("HandleMessage: no message type field found");

        }
        #endregion

        /// <summary>
        /// Stop listening to the pipe thread
        /// </summary>
        public void Stop()
        {
            try
            {
                Logger.Log("MTRPipeClient-> Stop");

                // Closing under the lock keeps Stop from racing a SendMessage or the worker's own
                // close.
                lock (pipeLock)
                {
                    if (pipeClient != null)
                    {
                        pipeClient.Close();
                        pipeClient = null;
                    }
                }

                if (workerThread != null)
                {
                    // The enable flags are left unchanged, so UpdatePipeState can start a new
                    // worker later.
                    workerThread.Abort(); // close thread stops this operation from running until it it restarted or closed
                    workerThread = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, false);
            }
        }
        #endregion
    }
}
