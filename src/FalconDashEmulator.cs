/*
 * Emulates a dashboard on a CAN bus through a J2534 cable. It reads engine and vehicle speed from
 * incoming frames and sends gear lever and cruise switch frames back. Start arms a timer whose
 * callback runs MainLoop forever off the UI thread, trying each installed driver and polling its
 * CAN channel. UI command methods only set pending flags under _commandLock, and CheckButtons on
 * the polling thread consumes one flag per pass and sends the matching switch code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using SAE.J2534;
using SAE.J2534.DataClasses;
using SAE.J2534.Definitions;
using Timer = System.Timers.Timer;

namespace Solrotro.DashEmulator
{
    public class FalconDashEmulator : BindableBase
    {
        /// <summary>
        /// Guards the pending command flags, which UI calls write and the polling thread reads and
        /// clears.
        /// </summary>
        private readonly object _commandLock = new object();
        private string _logTextBox;
        /// <summary>
        /// Pending commands: null means nothing to send, and a value marks a press waiting for
        /// CheckButtons, which clears it.
        /// </summary>
        private bool? _cruiseEnable;
        private float _krpm;
        private float _vkph;
        private Timer _timer;
        private bool? _tapUp;
        private bool? _tapDown;
        private bool? _cancel;
        private bool? _resume;
        /// <summary>
        /// Last requested cruise state, so successive CruiseEnable calls alternate between on and
        /// off.
        /// </summary>
        private bool _lastCruise = false;
        /// <summary>
        /// True once a frame has arrived on the current channel; failures are logged only while it
        /// is true, so each disconnect is logged once.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// Set by the first parsed frame and never cleared; CheckButtons sends nothing until then.
        /// </summary>
        private bool _rxReceived = false;
        /// <summary>
        /// Set once a 0x15F frame is seen; after that, 0x207 frames supply only speed.
        /// </summary>
        private bool _isFg = false;
        private long _lastTick = 0L;

        /// <summary>
        /// Builds the instance through the DevExpress POCO view model factory; the protected
        /// constructor leaves this as the way to create one.
        /// </summary>
        public static FalconDashEmulator Create()
        {
            return ViewModelSource.Factory(() => new FalconDashEmulator())();
        }

        protected FalconDashEmulator()
        {
        }

        public string LogTextBox
        {
            get { return _logTextBox; }
            set
            {
                _logTextBox = value;
                RaisePropertyChanged("LogTextBox");
            }
        }

        /// <summary>
        /// The first call requests on (SCINP_SW_ON), the next off, and so on; a toggle not yet sent
        /// is replaced by the next one.
        /// </summary>
        public void CruiseEnable()
        {
            lock (_commandLock) {
                _cruiseEnable = !_lastCruise; // Toggle
                _lastCruise = _cruiseEnable.Value;
            }

            LogTextBox += "Command: Cruise Enable\n";
        }
        public void TapUp()
        {
            lock (_commandLock)
            {
                _tapUp = true;
            }
            LogTextBox += "Command: TapUp\n";
        }
        public void TapDown()
        {
            lock (_commandLock)
            {
                _tapDown = true;
            }
            LogTextBox += "Command: TapDown\n";
        }
        public void Cancel()
        {
            lock (_commandLock)
            {
                _cancel = true;
            }
            LogTextBox += "Command: Cancel\n";
        }


        public void Resume()
        {
            lock (_commandLock)
            {
                _resume = true;
            }
            LogTextBox += "Command: Resume\n";
        }

        public float KRpm
        {
            get { return _krpm; }
            set
            {
                _krpm = value;
                RaisePropertyChanged("KRpm");
            }
        }

        public float Vkph
        {
            get { return _vkph; }
            set { _vkph = value;
                RaisePropertyChanged("Vkph");
            }
        }

        /// <summary>
        /// Cruise switch codes, which SendButtonPress sends big-endian in the last two data bytes
        /// of frame 0x310.
        /// </summary>
        private enum SCINP : ushort
        {
            SCINP_SW_NULL = 0x0000,
            SCINP_SW_ON = 0x0001,
            SCINP_SW_OFF = 0x0002,
            SCINP_SW_ON_OFF = 0x0004,
            SCINP_SW_CANCEL = 0x0010,
            SCINP_SW_RESUME = 0x0020,
            SCINP_SW_RESUME_CANCEL = 0x0040,
            SCINP_SW_SET_MINUS = 0x0100,
            SCINP_SW_SET_PLUS = 0x0080,
            SCINP_SW_CCT_FLT = 0x07FF,
            SCINP_SW_HI_FAULT = 0xFFFF,
        };
        /// <summary>
        /// Later calls do nothing. The timer fires after one second and its callback never returns,
        /// so it only serves to start MainLoop off the UI thread.
        /// </summary>
        public void Start()
        {
            if (_timer != null)
                return;
            _timer = new Timer
            {
                Interval = 1000
            };
            _timer.Elapsed += TimerCallBack;
            _timer.Start();
        }

        private void TimerCallBack(object sender, ElapsedEventArgs e)
        {
            // Stopped first so Elapsed is not raised again while the endless loop runs.
            _timer.Stop();
            MainLoop();
        }
        private void MainLoop()
        {

            LogTextBox += "MainLoop Started\n";

            while (true)
            {

                // PollForMessages returns only by throwing, so the loop leaves a driver only when
                // its device, channel or traffic fails.
                foreach (APIInfo info in APIFactory.GetAPIinfo())
                {
                    if (string.IsNullOrWhiteSpace(info.Filename))
                        continue;

                    try
                    {
                        using (API api = APIFactory.GetAPI(info.Filename))
                        {
                            using (Device device = api.GetDevice(""))
                            {
                                using (Channel channel = device.GetChannel(Protocol.CAN, Baud.CAN, ConnectFlag.NONE))
                                {
                                    PollForMessages(channel, info.Filename);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged only if a connection had been made, so drivers with no cable
                        // attached fail silently on every round.
                        if (_connected)
                        {
                            LogTextBox += "MainLoop Exception\n" + ex.Message + "\n";
                            _connected = false;
                        }
                    }
                }


                Thread.Sleep(1000);
            }
        }

        private void PollForMessages(Channel channel, string driver)
        {
            // Pass filters on the four ID bytes, so only frames 0x207 and 0x15F are read.
            channel.StartMsgFilter(new MessageFilter(UserFilterType.PASS, new byte[] { 0x00, 0x00, 0x02, 0x07 }));
            channel.StartMsgFilter(new MessageFilter(UserFilterType.PASS, new byte[] { 0x00, 0x00, 0x01, 0x5F }));

            while (true)
            {
                // Takes up to 200 frames waiting since the last button press. The 500 ms read
                // timeout when none is waiting keeps CheckButtons running when the bus is quiet.
                GetMessageResults messages = channel.GetMessages(200, 0);
                if (messages.Messages.Length == 0)
                    messages = channel.GetMessages(1, 500);

                // Any received frame marks the cable as connected, and the driver name is logged
                // on the first frame after a disconnect.
                foreach (Message message in messages.Messages)
                {
                    ParseMessage(message);
                    if (!_connected)
                        LogTextBox += "Connected to cable: " + driver + "\n";
                    _connected = true;
                }

                // Runs after every read, empty ones included, so frames keep going out when
                // nothing arrives.
                CheckButtons(channel);


            }
        }

        private void CheckButtons(Channel channel)
        {
            if (!_rxReceived)
                return;

            // Ticks are 100 ns units; each button send blocks for about half a second, which
            // mostly sets the pace.
            if (DateTime.UtcNow.Ticks < _lastTick + 50)
                return;

            try
            {
                // Gear lever frame, ID 0x3E9 with 16 in data byte 6, sent on every pass before the
                // switch frame.
                byte gearLever = 16;
                List<byte> list = new List<byte>
                {
                    0x00, 0x00, 0x03, 0xE9, //Gear Lever Header
                    0x00, 0x00, gearLever,
                    0x00, 0x00, 0x00, 0x00, 0x00
                };
                channel.SendMessage(list);
            }
            catch (Exception ex)
            {
                // When already disconnected, the exception is swallowed and the button step still
                // runs.
                if (_connected)
                {
                    LogTextBox += "CheckButtons: Failed to emulate gearlever packets\n" + ex.Message + "\n";
                    _connected = false;
                    return;
                }
            }
            
            // Held for the whole send, so UI command calls can wait about half a second while a
            // press goes out.
            lock (_commandLock)
            {
                try
                {
                    // Only one command is sent per pass, in this order of priority.
                    if (!_cruiseEnable.HasValue && !_tapDown.HasValue && !_tapUp.HasValue && !_resume.HasValue && !_cancel.HasValue)
                    {
                        // With nothing pending, a null switch code is sent, so a switch frame goes
                        // out on every pass.
                        SendButtonPress(channel, SCINP.SCINP_SW_NULL);
                    }
                    else if (_cruiseEnable.HasValue)
                    {
                        var command = _cruiseEnable == true ? SCINP.SCINP_SW_ON : SCINP.SCINP_SW_OFF;
                        // Each flag is cleared before its send, so a failed send drops that
                        // command instead of retrying it.
                        _cruiseEnable = null;
                        SendButtonPress(channel, command);

                    }
                    else if (_cancel.HasValue)
                    {
                        _cancel = null;
                        SendButtonPress(channel, SCINP.SCINP_SW_CANCEL);
                    }
                    else if (_resume.HasValue)
                    {
                        _resume = null;
                        SendButtonPress(channel, SCINP.SCINP_SW_RESUME);

                    }
                    else if (_tapUp.HasValue)
                    {
                        _tapUp = null;
                        SendButtonPress(channel, SCINP.SCINP_SW_SET_PLUS);

                    }
                    else if (_tapDown.HasValue)
                    {
                        _tapDown = null;
                        SendButtonPress(channel, SCINP.SCINP_SW_SET_MINUS);
                    }

                }
                catch (Exception ex)
                {
                    if (_connected)
                    {
                        LogTextBox += "CheckButtons: Failed to send cruise control packets\n" + ex.Message + "\n";
                        _connected = false;
                        return;
                    }
                }
                finally
                {
                    _lastTick = DateTime.UtcNow.Ticks;
                }
                
            }
        }


        /// <summary>
        /// Repeats one switch frame, ID 0x310, every 50 ms until more than 450 ms have passed,
        /// about ten sends. For example, SET_PLUS 0x0080 puts 0x00 and 0x80 in the last two bytes.
        /// </summary>
        private static void SendButtonPress(Channel channel, SCINP command)
        {
            var list = new List<byte>
            {
                0x00, 0x00, 0x03, 0x10,                         // SCINP header
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00,             // Dummy bytes
                (byte)((ushort)command >> 8), (byte)((ushort)command & 0xFF) // Actual value
            };
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (true)
            {
                channel.SendMessage(list);
                Thread.Sleep(50);
                if (stopwatch.Elapsed.TotalMilliseconds > 450)
                {
                    break;
                }
            }
            stopwatch.Stop();
            
        }

        /// <summary>
        /// At least 9 bytes are required because 0x207 reads up to index 8. The ID is read
        /// big-endian from bytes 2 and 3, so 0x01, 0x5F gives 0x15F.
        /// </summary>
        private void ParseMessage(Message msg)
        {
            if (msg.Data == null || msg.Data.Length < 9)
                return;

            uint header = (uint)(msg.Data[2] << 8 | msg.Data[3]);
            _rxReceived = true;
            int rpm, speed;
            switch (header)
            {
                case 0x015F:
                    _isFg = true;
                    if (msg.Data.Length < 12)
                        return;
                    // 11-12 bytes = rpm (* 2)
                    rpm = msg.Data[10] << 8 | msg.Data[11];
                    // Raw is offset by 57344 and doubled: raw 58844 gives (1500 × 2) / 1000 = 3.0
                    // thousand rpm.
                    KRpm = (rpm - 57344) * 2f / 1000f;

                    break;
                case 0x0207:
                    if (!_isFg)
                    {
                        //Bins 5+6: Engine RPM
                        //Bins 8+9: Vehicle speed

                        rpm = msg.Data[4] << 8 | msg.Data[5];
                        speed = msg.Data[7] << 8 | msg.Data[8];

                        // Raw is in quarter-rpm: raw 12000 gives 3000 rpm, stored as 3.0.
                        KRpm = ((float)rpm / 4) / 1000f;
                        // Equal to raw / 128, so raw 12800 gives 100 km/h, the same scale as when
                        // 0x15F frames are present.
                        Vkph = (speed / 512f) * 4f;
                    }
                    else
                    {
                        //Bins 8+9: Vehicle speed

                        speed = msg.Data[7] << 8 | msg.Data[8];
                        // Only speed is updated here, since rpm then comes from 0x15F frames.
                        Vkph = (speed / 512f) * 4f;
                    }
                    break;
            }
        }


    }
}
