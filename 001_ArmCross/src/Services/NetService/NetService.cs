/*
 * Keeps one TCP connection to a primary or secondary server, opens it with an HTTP handshake that
 * carries the login and a hash of the password, and then exchanges text frames. Start creates the
 * auth timer, the mutex and a foreground worker thread running NetWorker. NetWorker cycles through
 * connectOrReconnectHandler, receiveHandler and reconnectHandler while flag_live and
 * flag_connection hold, and clearing either flag is how every path ends the worker. Incoming
 * frames are read by receiveMessage and receiveBytes and handed to App.ResponseService as strings;
 * outgoing ones are framed in Send under socketMutex, which auth also takes. A ping timer sends
 * ping frames and counts them until a reply resets the counter.
 */
using ArmCross.Services.LogService;
using ArmCross.Utils.StringHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace ArmCross.Services.NetService
{
    /// <summary>
    /// Status changes reach subscribers only through ChangeNetStatus and ChangeReconnectStatus,
    /// raised on whichever thread made the change (worker or timer).
    /// </summary>
    public class NetService : IService
    {

        public delegate void NetStatusHandler(NetStatus status, string message);
        public delegate void ReconnectStatusHandler(ReconnectStatus status);

        public event NetStatusHandler ChangeNetStatus;
        public event ReconnectStatusHandler ChangeReconnectStatus;

        /// <summary>
        /// This class only ever sets it to true, in NetWorker after reconnectHandler restores a
        /// lost connection.
        /// </summary>
        public bool HasReconnect { get; set; } = false;

        /// <summary>
        /// Run flag for the worker: NetWorker, the auth wait loop and receiveHandler all stop once
        /// it is false, and Stop, the auth timeout and max-attempt handling clear it.
        /// </summary>
        bool flag_live = false;
        /// <summary>
        /// Gates the inner NetWorker loop and Send; with it false, Send silently drops requests.
        /// </summary>
        bool flag_connection = false;
        /// <summary>
        /// Set when authentication fails or a socket exception occurs while connecting; while set,
        /// receiveHandler does not raise an error status on a receive exception.
        /// </summary>
        bool flag_relogin = false;
        /// <summary>
        /// Alternation switch for the servers: each new connection attempt flips it, so with a
        /// secondary address configured, attempts go primary, secondary, primary and so on.
        /// </summary>
        bool flag_first_server = true;

        bool flag_stop_reconnecting = false;

        /// <summary>
        /// Counts connection attempts that created a new socket; reaching Net_ReconnectMaxCounter
        /// ends the worker and resets it to zero.
        /// </summary>
        int number_reconnect = 0;

        Socket socket;
        Thread thread;
        System.Timers.Timer pingTimer;
        System.Timers.Timer authTimer;
        /// <summary>
        /// Serialises writes by Send and the handshake in auth so frames from different threads
        /// cannot interleave on the socket.
        /// </summary>
        Mutex socketMutex;

        string login;
        string hash;

        public bool HasReady { get; set; } = false;

        public NetStatus CurrentNetStatus { get; private set; } = NetStatus.NoConnected;
        public ReconnectStatus ReconnectStatus { get; private set; } = ReconnectStatus.NoReconnected;

        private bool debugLogging = false;

        /// <summary>
        /// 0 when no server is connected, 1 for the primary and 2 for the secondary; it also
        /// selects the address passed to App.CacheService.SetSession.
        /// </summary>
        public byte ConnectedServer = 0;

        private void SetNetStatus(NetStatus status, string message = null)
        {
            // Negative statuses are raised again even when repeated, so each new error reaches
            // subscribers; other statuses fire only on a change.
            if (status != CurrentNetStatus || (int)status < 0)
            {
                try
                {
                    CurrentNetStatus = status;
                    // CurrentNetStatus is updated before the event fires, so handlers that read it
                    // see the new value.
                    ChangeNetStatus?.Invoke(status, message);
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
            }
        }

        private void SetReconnectStatus(ReconnectStatus status)
        {
            if (ReconnectStatus != status)
            {
                try
                {
                    ReconnectStatus = status;
                    ChangeReconnectStatus?.Invoke(ReconnectStatus);
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
            }
        }

        public void Start()
        {
            App.LogService.Print("Start", "NetService", debugLogging);
            // One-shot timer; when it elapses during the handshake, authFailTimeoutCallback clears
            // flag_live and flag_connection, which ends the wait loop in auth.
            authTimer = new System.Timers.Timer()
            {
                AutoReset = false,
                Enabled = false,
                Interval = App.ConfigurationService.Net_AuthTimeout
            };
            authTimer.Elapsed += (s, e) => authFailTimeoutCallback(null);

            // Both flags must be true before the thread starts, or NetWorker's loops would exit at
            // once.
            flag_connection = true;

            flag_stop_reconnecting = false;

            socketMutex = new Mutex();


            thread = new Thread(NetWorker);
            thread.Name = "NetService Worker";
            // A foreground thread keeps the process alive until NetWorker returns and removes
            // itself from App.ThreadService.
            thread.IsBackground = false;
            thread.Priority = ThreadPriority.Highest;

            App.ThreadService.AddThread(thread);

            flag_live = true;
            thread.Start();
            // The ping timer starts ticking now, but its handler does nothing until the status
            // becomes Ok or AuthSuccess.
            startOrResetTimerPing();
        }

        public void Stop()
        {
            flag_live = false;
            // Closing the socket makes a blocking Receive on the worker fail, which lets the
            // worker see the cleared flag_live.
            if (socket != null) socket.Close();
            if (pingTimer != null) pingTimer.Stop();
        }

        public void StopReconnectAttepts()
        {
            flag_stop_reconnecting = true;
        }


        #region Socket Methods

        private void socketInit()
        {
            // Replaces a connected socket with a fresh one that uses the configured timeouts; an
            // unconnected socket is simply overwritten.
            if (socket != null && socket.Connected)
            {

                socket.Close();
                socket = null;
            }

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                ReceiveTimeout = App.ConfigurationService.Net_ReceiveTimeout,
                SendTimeout = App.ConfigurationService.Net_SendTimeout

            };
        }



        //Socket Methods
        #endregion

        #region Ping

        private void startOrResetTimerPing()
        {
            // The timer is created once and keeps running; later calls only reset the
            // unanswered-ping counter.
            if (pingTimer == null)
            {
                pingTimer = new System.Timers.Timer()
                {
                    AutoReset = true,
                    Interval = App.ConfigurationService.Net_PingDelaySeconds * 1000,
                    Enabled = true
                };

                pingTimer.Elapsed += pingTimerElapsedHandler;
            }

            pingCounter = 0;
        }
        private void pingTimerElapsedHandler(object sender, ElapsedEventArgs e)
        {
            // Pings are sent only while the session is up, so pings never interleave with the
            // handshake.
            if (CurrentNetStatus != NetStatus.Ok && CurrentNetStatus != NetStatus.AuthSuccess) return;
            // With Net_PingMaxNumber = 3, four pings go out unanswered (counter 1 to 4); the fifth
            // tick sees 4 > 3, reports the failure and closes the socket, which ends the receive
            // loop.
            if (pingCounter > App.ConfigurationService.Net_PingMaxNumber)
            {
                SetNetStatus(NetStatus.ErrorConnectionReasonPing);
                socket.Close();
                pingTimer.Stop();
            }
            else sendPing();

        }

        int pingCounter = 0;



        private void sendPing()
        {
            if (socket != null && flag_live)
            {
                // Ping frame, 0x89 by the frame-type comment in receiveMessage; receivePing resets
                // the counter when the matching 0x8A reply arrives.
                byte[] data = { 0x89, 0x1, 0x1 };

                try
                {
                    socket.Send(data);
                    pingCounter++;
                }
                catch (Exception e)
                {
                    // An error status is raised only when the current status has a positive value,
                    // so an earlier non-positive status is not replaced.
                    if (CurrentNetStatus > 0) SetNetStatus(NetStatus.ErrorConnectionSocketException, "Exception on send ping data: " + e.Message);
                    App.LogService.Print("Exception on send ping", "NetService");
                    flag_connection = false;
                }
                if (pingCounter > 1) App.LogService.Print($"PING NON RECEIVE PACKETS {pingCounter}", "NetService");
            }
        }
        private void receivePing()
        {
            startOrResetTimerPing();
        }

        private int searchPingResponse(byte[] bytes)
        {
            // Returns the index of the first three-byte ping reply, or -1 when the buffer is
            // shorter than three bytes or holds none.
            if (bytes.Count() < 3) return -1;
            for (int i = 0; i < bytes.Count() - 2; i++)
            {
                if (bytes[i] == 0x8A && bytes[i + 1] == 0x1 && bytes[i + 2] == 0x1) return i;
            }
            return -1;
        }

        private byte[] cleanPingData(byte[] bytes, out int offset)
        {
            offset = 0;
            // Removes every three-byte ping reply and packs the remaining bytes to the front; the
            // result keeps the input length, zero-padded. For example, [0x41, 0x8A, 0x1, 0x1,
            // 0x42] gives [0x41, 0x42, 0, 0, 0] with offset 3.
            byte[] result = new byte[bytes.Count()];
            int j = 0;
            for (int i = 0; i < bytes.Count(); i++)
            {

                if (bytes[i] == 0x8A && bytes.Count() > i + 2 && bytes[i + 1] == 0x1 && bytes[i + 2] == 0x1)
                {
                    i += 2;
                    offset += 3;
                }
                else
                {
                    result[j] = bytes[i];
                    j++;
                }
            }
            return result;
        }

        private void authFailTimeoutCallback(Object state)
        {
            // Runs on a timer thread; clearing both flags ends the auth wait loop and then the
            // worker's loops.
            flag_live = false;
            flag_connection = false;
        }
        //Ping
        #endregion

        #region Login/Logout

        public void Auth(string login, string passw)
        {
            this.login = login;
            // Only the hash is kept; auth puts it into the handshake request line.
            hash = passw.ToMD5Hash();

            Start();
        }

        private bool auth()
        {
            string request = $"GET /?user={login}&pass={hash} HTTP/1.1\r\nSec-WebSocket-Key: dozor\r\n\r\n";
            byte[] data = Encoding.UTF8.GetBytes(request);

            // The hash is masked before logging.
            App.LogService.Print("Auth request: " + request.Replace($"pass={hash}", "pass=***"), "NetService");

            // The handshake is written under the same mutex as Send.
            socketMutex.WaitOne();

            socket.Send(data);

            socketMutex.ReleaseMutex();

            // The timeout is restarted for every handshake, so each connection gets the full
            // Net_AuthTimeout.
            if (authTimer.Enabled) authTimer.Stop();
            authTimer.Interval = App.ConfigurationService.Net_AuthTimeout;
            authTimer.Start();
            // Polls the socket until a parseable result code arrives or flag_live is cleared; the
            // first received byte stops the auth timer.
            while (flag_live)
            {
                byte[] buff = new byte[1];
                var bytes = new List<byte>(32);

                if (socket.Available > 0) authTimer.Stop();
                // Reads one byte at a time and drains only what is already available, so a
                // response split across arrivals is parsed in separate passes.
                while (socket.Available > 0)
                {
                    socket.Receive(buff, buff.Length, SocketFlags.None);
                    bytes.Add(buff[0]);
                }

                if (bytes.Count > 0)
                {
                    string result = Encoding.UTF8.GetString(bytes.ToArray());
                    if (!string.IsNullOrEmpty(result))
                    {
                        App.LogService.Print("Auth response: " + result, "NetService");

                        // The text is split on ": ", CR and LF, and the last token is taken as the
                        // result code; a response ending in ": -6" therefore yields -6.
                        string[] res_array = result.Split(new string[] { ": ", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                        int resCode = 0;

                        // A token that does not parse leaves resCode at 0, which maps to
                        // AuthErrorGeneric.
                        _ = int.TryParse(res_array[res_array.Length - 1], out resCode);

                        // Any code not listed leaves the loop polling for more data.
                        switch (resCode)
                        {
                            case -6:
                                SetNetStatus(NetStatus.AuthErrorWrongPassword);
                                return false;
                            case -5:
                                SetNetStatus(NetStatus.AuthErrorUserRight);
                                return false;
                            case -4:
                            case -1:
                            case 0:
                                SetNetStatus(NetStatus.AuthErrorGeneric);
                                return false;
                            case -3:
                                SetNetStatus(NetStatus.AuthErrorUserNotExist);
                                return false;
                            case -2:
                                SetNetStatus(NetStatus.AuthErrorUserNotActive);
                                return false;
                            case 1:
                                SetNetStatus(NetStatus.AuthSuccess);
                                return true;
                        }
                    }
                }
            }

            // Reached only when flag_live was cleared, for example by the auth timeout.
            return false;
        }
        //Login/Logout
        #endregion

        #region Net Worker
        private int connectOrReconnectHandler()
        {
            // Create .Socket object
            int result = 1;
            try
            {
                // A new socket is built only when there is none or it is not connected; a socket
                // connected by reconnectHandler goes straight to auth.
                if (socket == null || !socket.Connected)
                {
                    if (socket != null)
                    {
                        socket.Close();
                        flag_relogin = false;
                    }

                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    {
                        ReceiveTimeout = App.ConfigurationService.Net_ReceiveTimeout,
                        SendTimeout = App.ConfigurationService.Net_SendTimeout
                    };
                    try
                    {
                        // With no secondary address configured, every attempt goes to the primary
                        // server, because the else branch is always taken.
                        if (!string.IsNullOrEmpty(App.ConfigurationService.Net_SecondServerAddress) && !flag_first_server)
                        {
                            flag_first_server = true;
                            socket.Connect(App.ConfigurationService.Net_SecondServerAddress, App.ConfigurationService.Net_SecondServerPort);
                            ConnectedServer = 2;
                        }
                        else
                        {
                            flag_first_server = false;
                            socket.Connect(App.ConfigurationService.Net_PrimaryServerAddress, App.ConfigurationService.Net_PrimaryServerPort);
                            ConnectedServer = 1;
                        }

                        string ip = ConnectedServer == 1 ? App.ConfigurationService.Net_PrimaryServerAddress : App.ConfigurationService.Net_SecondServerAddress;
                        // The session is recorded with the address of whichever server accepted
                        // the connection.
                        App.CacheService.SetSession(ip);
                    }
                    catch (SocketException ex)
                    {
                        App.LogService.Print("Socket Error: " + ex.Message, "NetService");
                        ConnectedServer = 0;
                    }

                    // Counts the attempt whether Connect succeeded or threw.
                    number_reconnect++;
                }

                //Try connect
                if (!socket.Connected)
                {
                    // At the limit the worker stops for good and ErrorConnectionMaxAttempt is
                    // raised; below it, the caller retries after the sleep.
                    if (number_reconnect >= App.ConfigurationService.Net_ReconnectMaxCounter)
                    {
                        flag_live = false;
                        flag_connection = false;
                        number_reconnect = 0;
                        SetNetStatus(NetStatus.ErrorConnectionMaxAttempt);
                    }
                    if (flag_stop_reconnecting)
                    {
                        flag_live = false;
                        flag_connection = false;
                        number_reconnect = 0;
                    }

                    // Result 2 makes NetWorker skip receiving and retry the connection after this
                    // two-second pause.
                    Thread.Sleep(2000);
                    result = 2;
                }
                // If connect success - do auth
                if (socket.Connected && !auth())
                {
                    flag_live = false;
                    flag_relogin = true;
                }
                else if (socket.Connected)
                {
                    // If auth sucess - send auth succsess to ui, start ping, set flags online and running for continue work
                    SetNetStatus(NetStatus.AuthSuccess);
                    // Zero timeouts make reads block indefinitely once logged in; a dead link is
                    // detected by the ping counter instead.
                    socket.ReceiveTimeout = 0;
                    socket.SendTimeout = 0;
                    pingCounter = 0;
                    // Restarts the timer in case a ping failure stopped it.
                    pingTimer.Start();
                    flag_live = true;
                    flag_connection = true;
                }
            }
            catch (SocketException ex)
            {
                // Result -2 makes NetWorker leave its inner loop; flag_live stays as it was, so
                // the outer loop starts the cycle again.
                if (CurrentNetStatus > 0) SetNetStatus(NetStatus.ErrorConnectionSocketException, $"Message: {ex.Message}, Code:{ex.SocketErrorCode}");
                flag_connection = false;
                flag_relogin = true;
                App.LogService.Print("Socket Exception on login: " + ex.Message, "NetService");
                result = -2;
            }
            catch (Exception ex)
            {
                App.LogService.Print("Exception on login: " + ex.Message, "NetService");
                result = -1;
            }
            return result;
        }

        private int receiveHandler()
        {
            int result =1;

            try
            {
                // Runs while the link is up and live; data already buffered is still drained after
                // the connection drops.
                while (socket.Connected && flag_live || socket.Available > 0)
                {
                    if (socket.Available > 0)
                    {
                        //Receive packets
                        string packet = receiveMessage();
                        try
                        {
                            // Non-text frames, ping replies and failed reads come back as null and
                            // are not forwarded.
                            if(packet != null)
                            App.ResponseService.AddPacket(packet);
                        }
                        catch (Exception e)
                        {
                            App.LogService.Print("Exception on send in ResponseService: " + e.Message, "NetService");
                        }
                    }
                    else Thread.Sleep(App.ConfigurationService.Net_WorkerPlainSleepTimeout);

                    if (!flag_live)
                    {
                        break; //exit disconnect from server
                    }
                }

            }
            catch (Exception ex)
            {
                App.LogService.Print("Error on receive data: " + ex.Message, "NetService");
                // After a receive error outside relogin, the worker is stopped and the error is
                // reported.
                if (!flag_relogin)
                {
                    flag_live = false;
                    if (CurrentNetStatus > 0) SetNetStatus(NetStatus.ErrorConnectionSocketException, "Exception on receive data");
                }
                result = -1;
            }
            return result;
        }

        private int reconnectHandler()
        {
            int result = 1;

            // A cleared flag_live means the service is stopping, so no reconnect is tried.
            if(flag_live == false) return -1;
            //try reconnect
            while (!socket.Connected && flag_live && !flag_stop_reconnecting)
            {
                // Each pass tries one server, alternating through flag_first_server, and sleeps
                // Net_WorkerRestartTimeout between failures.
                try
                {
                    SetReconnectStatus(ReconnectStatus.Start);
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    {
                        ReceiveTimeout = App.ConfigurationService.Net_ReceiveTimeout,
                        SendTimeout = App.ConfigurationService.Net_SendTimeout
                    };

                    if (!string.IsNullOrEmpty(App.ConfigurationService.Net_SecondServerAddress) && !flag_first_server)
                    {
                        flag_first_server = true;
                        socket.Connect(App.ConfigurationService.Net_SecondServerAddress, App.ConfigurationService.Net_SecondServerPort);
                        ConnectedServer = 2;
                    }
                    else
                    {
                        flag_first_server = false;
                        socket.Connect(App.ConfigurationService.Net_PrimaryServerAddress, App.ConfigurationService.Net_PrimaryServerPort);
                        ConnectedServer = 1;
                    }
                    if (socket.Connected)
                    {
                        App.LogService.Print("RECONNECT", "NetService");
                        // Passing through these intermediate values makes the Reconnected and
                        // Connected values set next by NetWorker differ from the current ones, so
                        // their events fire.
                        SetNetStatus(NetStatus.ErrorConnectionSocketException);
                        SetReconnectStatus(ReconnectStatus.Fail);
                        return 1;
                    }
                    // Reached only if Connect returned without connecting or throwing.
                    Thread.Sleep(App.ConfigurationService.Net_WorkerRestartTimeout);
                }
                catch (SocketException)
                {
                    App.LogService.Print("FAIL RECONNECT", "NetService");
                    ConnectedServer = 0;
                    Thread.Sleep(App.ConfigurationService.Net_WorkerRestartTimeout);
                }
                catch (Exception ex)
                {
                    App.LogService.Print("Error in try reconnect: " + ex.Message, "NetService");
                }
            }
            // -1 when the loop ended through flag_live or flag_stop_reconnecting without a
            // connection.
            if (!socket.Connected) return -1;
            return result;
        }

        //Handlers
        #endregion



        private void NetWorker()
        {
            try
            {
                // The outer loop restarts the connection cycle after the inner loop breaks on an
                // error, as long as flag_live is still set.
                while (flag_live)
                {
                    while (flag_connection)
                    {
                        int stat = 1;

                        // Result 2 means not connected yet and loops straight back; a negative
                        // result leaves the inner loop.
                        stat = connectOrReconnectHandler();
                        if (stat < 0)
                        {
                            break;
                        }
                        if (stat == 2)
                        {
                            continue;
                        }

                        stat = receiveHandler();

                        // After a reconnect the next pass of connectOrReconnectHandler finds the
                        // socket connected and runs the handshake again.
                        stat = reconnectHandler();
                        if (stat < 0)
                        {
                            break;
                        }
                        if (stat == 1)
                        {
                            flag_connection = true;
                            HasReconnect = true;
                            SetNetStatus(NetStatus.Reconnected, "Reconnect");
                            SetReconnectStatus(ReconnectStatus.Connected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print("NetServiceCommonException: " + ex.Message, "NetService");
            }

            // Runs however the loops end, including after an exception, so ThreadService stops
            // tracking the thread.
            App.ThreadService.RemoveThread(thread);

        }


        private string receiveMessage()
        {
            // Reads one frame; text frames and handshake text come back as strings, and every
            // other frame type gives null.
            byte[] buff = new byte[1];
            // Recieve first byte and define type of frame (TEXT/BINARY/PING/PONG/etc)
            if (!receiveBytes(buff.Length, out buff)) return null;

            //First bit FIN - text messages ends in 0x81, PING messages ends in 0x89, PONG messages - 0x8A,
            //     and bytes B0-D2 has the code of operation. 0x1 - TEXT, 0x2 - BINARY
            if (buff[0] == 0x81 && receiveBytes(1, out buff))
            {
                // A length byte of 0x7E or 0x7F signals an extended length field; any other value
                // is the length itself.
                uint length = 0;

                //get length of payload data. if 0 bit is up - 7 bit is byte length
                //if 0 bit is down - 7 bit sub byte length - ((2^7) - 1)
                switch (buff[0])
                {
                    case 0x7E:
                        buff = new byte[2];
                        if (!receiveBytes(2, out buff)) return null;
                        // The two extended bytes are big-endian, so 0x01 0x2C gives 300.
                        length = ((uint)buff[0] << 8) | buff[1];
                        break;
                    case 0x7F:
                        buff = new byte[8];
                        if (!receiveBytes(8, out buff)) return null;
                        // The eight bytes arrive big-endian; after reversing, only the low 32 bits
                        // of the length are kept, assuming a little-endian host.
                        Array.Reverse(buff);
                        length = BitConverter.ToUInt32(buff.ToArray(), 0);
                        break;
                    default:
                        byte[] bytes = new byte[4];
                        // The single length byte becomes the value, so 0x05 yields a length of 5.
                        for (int i = 0; i < buff.Length; i++) bytes[i] = buff[i];
                        length = BitConverter.ToUInt32(bytes.ToArray(), 0);
                        break;

                }
                // Frames longer than 0x8000000 bytes stop the whole service instead of allocating
                // the buffer.
                if(length > 0x8000000)
                {
                    Stop();
                    return null;
                }
                buff = new byte[length];
                string result = "";
                try
                {
                    // If decoding throws DecoderFallbackException, result stays the empty string,
                    // not null, and so is still forwarded.
                    result = !receiveBytes(buff.Length, out buff) ? null : Encoding.UTF8.GetString(buff); //text
                }
                catch (System.Text.DecoderFallbackException e)
                {
                    App.LogService.Print("Exception on decode " + e.Message, "NetService");
                    //binary - ! not available now
                }
                return result;
            }
            //Handshake receive
            else if (buff[0] == 0x48)
            {
                // Collects bytes until the CR LF CR LF that ends the handshake block and returns
                // all of it as text.
                List<byte> result = new List<byte>() { buff[0] };
                while (true)
                {
                    if (!receiveBytes(buff.Length, out buff))
                    {
                        return null;
                    }
                    result.Add(buff[0]);
                    if (result.Count >= 4)
                    {
                        if (result[result.Count - 1] == 0xa &&
                            result[result.Count - 2] == 0xd &&
                            result[result.Count - 3] == 0xa &&
                            result[result.Count - 4] == 0xd) return Encoding.UTF8.GetString(result.ToArray());
                    }
                }
            }
            else if (buff[0] == 0x8A)
            {
                // A ping reply resets the ping counter; its remaining bytes are consumed whether
                // or not they match.
                byte[] tmp = new byte[2];
                receiveBytes(2, out tmp);
                if (tmp[0] == 0x1 && tmp[1] == 0x1)
                {
                    receivePing();
                }
            }
            return null;
        }

        private bool receiveBytes(int len, out byte[] buff)
        {
            // Loops until len bytes are read and returns false if the peer closes the connection
            // (Receive returns 0).
            buff = new byte[len];
            var length = len;
            var cnt = 0;
            while (cnt < length)
            {
                try
                {
                    int resLength = socket.Receive(buff, cnt, len - cnt, SocketFlags.None);
                    if (resLength == 0) return false;
                    int found = 0;
                    int offset = 0;
                    // A ping reply found in the buffer past index 0 is stripped and its three
                    // bytes subtracted from this read's count, so the frame is not corrupted by
                    // it.
                    if ((found = searchPingResponse(buff)) > 0)
                    {
                        receivePing();
                        buff = cleanPingData(buff, out offset);
                        resLength -= offset;
                    }
                    cnt += resLength;
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex.Message, "NetService");
                    // After a receive exception (for example a timeout) the read is retried while
                    // the socket is still connected.
                    if (!socket.Connected) return false;
                }
            }

            return true;
        }

        public void Send(string request)
        {
            // With flag_connection false the request is dropped without an error.
            if (flag_connection)
            {
                socketMutex.WaitOne();
                byte[] data = Encoding.UTF8.GetBytes(request);
                long length = data.Length;
                List<byte> frame = new List<byte>();
                // Frames start with 0x81, the text-frame byte that receiveMessage also checks for.
                frame.Add(0x81);
                // Lengths up to 125 fit in the second byte, so 20 bytes of payload give the header
                // 0x81 0x14.
                if (length <= 125)
                {
                    byte[] length_data = BitConverter.GetBytes(length);
                    frame.Add(length_data[0]);
                }
                else if (length > 125 && length <= 0xffff)
                {
                    // For 300 bytes the header is 0x81 0x7E 0x01 0x2C: the two low bytes are
                    // swapped to big-endian (on a little-endian host).
                    byte[] length_data = BitConverter.GetBytes(length);
                    Array.Reverse(length_data, 0, 2);
                    frame.Add(0x7e);
                    frame.AddRange(length_data.Take(2));
                }
                else
                {
                    // Longer payloads use 0x7F followed by all eight length bytes in big-endian
                    // order.
                    byte[] length_data = BitConverter.GetBytes(length);
                    Array.Reverse(length_data);
                    frame.Add(0x7f);
                    frame.AddRange(length_data);
                }
                frame.AddRange(data);
                int sent = 0;
                try
                {
                    sent += socket.Send(frame.ToArray(), frame.Count, SocketFlags.None);
                    App.LogService.Print(request ?? "", "NetService Request");
                }
                catch (Exception ex)
                {
                    App.LogService.Print("Error on Send data: " + ex.Message, "NetService");
                }
                // The mutex is released even if the send throws, because the catch swallows the
                // exception.
                socketMutex.ReleaseMutex();
            }
        }


    }
}
