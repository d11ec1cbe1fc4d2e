/*
 * Turns drags on an on-screen joystick knob, and presses on step, zoom and home buttons, into
 * pan-tilt-zoom commands. These go as JSON messages to an encoder for one video channel. Knob
 * moves yield an angle clockwise from up and a distance, which StartPanTiltSend turns into a
 * scaled X/Y vector kept under _syncLock. RunJoystickTask keeps one background loop that resends
 * the latest non-zero vector every 500 ms until StopMoving cancels it and sends "stop". The
 * channel is the Channel property or is derived from the encoder's selected inputs, this device's
 * decode settings and the last clicked quadrant, and the control hides itself when that channel's
 * caps show no PTZ support.
 */
using FenraNorLib.Data;
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
namespace FenraNor.CustomControls.Device.Settings
{
    public partial class PtzControl : UserControl
    {
        /// <summary>
        /// Used both as the Type of each outgoing ServerMessage and as the key of this control's
        /// entry in the encoder's module settings.
        /// </summary>
        public const string CONTROL_NAME = "PtzControl";

        /// <summary>
        /// _angle is in degrees clockwise from straight up (0 up, 90 right, 180 down, 270 left);
        /// _distance is the knob deflection normalised to roughly 0 to 1.
        /// </summary>
        private double _angle, _distance;
        private Point _startPos;
        private const double DISTANCE_STEP = 1;
        private const double ANGLE_STEP = 1;
        /// <summary>
        /// Latest vector the background loop resends; written on the UI thread and read by the
        /// loop, so each access goes through _syncLock.
        /// </summary>
        private Vector3 _ptzMoveVector = new Vector3(0, 0, 0);
        private readonly object _syncLock = new object();
        /// <summary>
        /// Values at the last send, which Knob_MouseMove compares against to skip sends for
        /// movements within one step.
        /// </summary>
        private double _prevAngle, _prevDistance;
        private readonly Storyboard _centerKnob;
        /// <summary>
        /// Non-null and not cancelled means a joystick loop is running, so RunJoystickTask starts
        /// no second one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Pixel divisor for the knob distance: a 30 px drag gives 0.5. Drags are clamped at 58 px,
        /// so inside the circle the value tops out near 0.967 and only a drag past the edge sets
        /// exactly 1.
        /// </summary>
        private const int MAX_DISTANCE = 60;

        /// <summary>
        /// -1 means no fixed channel, and GetCurrentChannel then derives one from the settings and
        /// the last quadrant.
        /// </summary>
        public int Channel { get; set; } = -1;
        public FenraNorLib.Encoder Encoder { get; set; }

        /// <summary>
        /// Video size in pixels, used for the aspect ratio and the quadrant split; while either
        /// part is 0, Redraw does nothing.
        /// </summary>
        public Point Resolution { get; set; } = new Point(0d, 0d);

        /// <summary>
        /// -1 until a position is chosen (and again after a click outside the video), 0 for a
        /// single view, 1 to 4 for a quadrant of a four-channel view.
        /// </summary>
        private int _lastQuadrant = -1;

        public PtzControl()
        {
            this.InitializeComponent();
            Knob.MouseLeftButtonDown += Knob_MouseLeftButtonDown;
            Knob.MouseLeftButtonUp += Knob_MouseLeftButtonUp;
            Knob.MouseMove += Knob_MouseMove;

            // The centring animation comes from the knob's own resources; mouse-down stops it and
            // mouse-up starts it.
            _centerKnob = Knob.Resources["CenterKnob"] as Storyboard;
        }

        /// <summary>
        /// Detaches the three knob handlers attached in the constructor.
        /// </summary>
        ~PtzControl()
        {
            Knob.MouseLeftButtonDown -= Knob_MouseLeftButtonDown;
            Knob.MouseLeftButtonUp -= Knob_MouseLeftButtonUp;
            Knob.MouseMove -= Knob_MouseMove;
        }

        /// <summary>
        /// The Encoder property wins; otherwise the first connection of this device whose runtime
        /// type is exactly Encoder is used, so a subclass would not match. Returns null when there
        /// are no connections or none match.
        /// </summary>
        private FenraNorLib.Encoder GetEncoder()
        {
            if (Encoder != null)
            {
                return Encoder;
            }
            var list = FenraNorLib.DataManager.Instance.GetAllConnections(FenraNorLib.DataManager.Instance.GetThisDevice());
            if (list == null || list.Count == 0)
            {
                return null;
            }

            return (FenraNorLib.Encoder)list.FirstOrDefault(d => d.GetType() == typeof(FenraNorLib.Encoder));
        }

        private void StartPanTiltSend()
        {
            // Calculate the direction from the angle using cos and sin
            var angle = _angle;
            var dist = _distance;

            double angleInRadians = angle * (Math.PI / 180);
            // Sine gives X and cosine gives Y because the angle runs clockwise from up: 0 degrees
            // points to +Y (up), 90 to +X (right).
            Vector3 direction = new Vector3
            {
                Y = (float)(dist * Math.Cos(angleInRadians)),
                X = (float)(dist * Math.Sin(angleInRadians)),
                Z = 0
            };
            // Components under 0.01 are zeroed so a nearly straight drag adds no tiny cross
            // movement. Example: angle 90 and distance 0.5 give X 0.5 and Y near 0, stored as
            // (0.28, 0, 0).
            if (Math.Abs(direction.X) < 0.01)
            {
                direction.X = 0;
            } else
            {
                direction.X = (float)ApplyNonLinearScaling(direction.X);
            }
            if (Math.Abs(direction.Y) < 0.01)
            {
                direction.Y = 0;
            }
            else
            {
                direction.Y = (float)ApplyNonLinearScaling(direction.Y);
            }

            lock (_syncLock)
            {
                _ptzMoveVector = direction;
            }
            // Nothing is sent here: the loop's first send comes after 500 ms, and if a loop is
            // already running this call only changes what it sends next.
            RunJoystickTask(500);
        }

        /// <summary>
        /// Squares the magnitude, adds 0.03 so any kept input still moves the camera, restores the
        /// sign and clamps to -1..1. Example: 0.5 gives 0.28, -0.5 gives -0.28, 0.99 gives 1.0101,
        /// clamped to 1.
        /// </summary>
        private double ApplyNonLinearScaling(double value)
        {
            double res = Math.Pow(value, 2) + 0.03;
            if (value < 0)
            {
                res *= -1;
            }

            return Math.Min(Math.Max(-1,res),1);
        }

        private void RunJoystickTask(int awaitMs)
        {
            // A live source means a loop is already sending the latest _ptzMoveVector, so this
            // call returns and relies on it.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            // The local copy lets the finally block clear and dispose exactly this source even
            // after the field has been replaced.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;
            var token = cancellationTokenSource.Token;
            // Start the joystick task
            Task.Run(() =>
            {
                try
                {
                    // Check for cancellation
                    while (!token.IsCancellationRequested)
                    {
                        // Wait for the required time
                        Task.Delay(awaitMs).Wait();

                        // Re-checked after the delay so a StopMoving during the wait ends the loop
                        // before it sends one more move.
                        if (token.IsCancellationRequested || _cancellationTokenSource == null)
                        {
                            break;
                        }

                        Vector3 move;
                        lock (_syncLock)
                        {
                            // Copied under the lock so a vector written by the UI thread is read
                            // whole.
                            move = _ptzMoveVector;
                        }

                        // Move the camera with the current values
                        if (move.X != 0 || move.Y != 0 || move.Z != 0)
                        {
                            // A zero vector sends nothing but keeps the loop alive until it is
                            // cancelled.
                            SendMoveCommand(move);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Task was cancelled
                }
                finally
                {
                    // Clearing the source lets the next RunJoystickTask call start a new loop; a
                    // source that a newer call has already put in place is left alone.
                    Interlocked.CompareExchange(ref _cancellationTokenSource, null, cancellationTokenSource);
                    cancellationTokenSource.Dispose();
                }
            }, token);
        }

        /// <summary>
        /// Records the press point in Base coordinates as the centre for later moves and clears the
        /// last-sent values.
        /// </summary>
        private void Knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Start position (center)
            _startPos = e.GetPosition(Base);
            _prevAngle = _prevDistance = 0;

            // Capture the mouse until it is released
            Knob.CaptureMouse();
            // Stops a centring animation still running from a previous release so it does not
            // fight the new drag.
            _centerKnob.Stop();

            e.Handled = true;
        }

        /// <summary>
        /// Keeps the knob inside a 58 px circle, moves the glow gradient with it, and turns the
        /// offset into _angle and _distance for StartPanTiltSend.
        /// </summary>
        private void Knob_MouseMove(object sender, MouseEventArgs e)
        {
            // React on mouse-move, only when the mouse is down (captured)
            if (!Knob.IsMouseCaptured)
            {
                return;
            }

            // Get current mouse position
            var pos = e.GetPosition(Base);

            // Move the knob within the boundaries of the outer circular area
            var knobPos = new Point(pos.X - _startPos.X, pos.Y - _startPos.Y);
            var center = new Point(ptzEllipse.ActualWidth / 2, ptzEllipse.ActualHeight / 2);

            // Calculate the distance from the center
            var distFromCenter = System.Windows.Point.Subtract(pos, _startPos);

            // Calculate the distance
            var distance = distFromCenter.Length;

            // Normalize the knob position for shifting the gradient origin
            var normalizeFactor = 58 / distance;

            // Beyond 58 px the offset is scaled back onto the circle's edge with its direction
            // kept: a drag to (116, 0) puts the knob at (58, 0).
            if (distance > 58)
            {
                // Max 58 pixels!
                knobPos.X *= normalizeFactor;
                knobPos.Y *= normalizeFactor;
            }

            // Calculate the angle in a circle: 0 - 360 degrees
            var angle = Math.Atan2(knobPos.Y, knobPos.X) * 180 / Math.PI;
            // Atan2 works in screen coordinates with Y down, giving -90 for up, 0 for right, 90
            // for down and 180 for left; the branches turn these into 0, 90, 180 and 270. Example:
            // up gives 270 + (180 - 90) = 360, wrapped to 0.
            if (angle > 0)
            {
                angle += 90;
            }
            else
            {
                angle = 270 + (180 + angle);
                if (angle >= 360)
                {
                    angle -= 360;
                }
            }

            // The gradient origin is the knob position as a fraction of the ellipse size: with a
            // 200 px ellipse and the knob at (50, 0) it is (0.75, 0.5).
            var glowOffset = new Point((knobPos.X + center.X) / ptzEllipse.ActualWidth, (knobPos.Y + center.Y) / ptzEllipse.ActualHeight);
            // Move the gradient according to the knob position
            borderGradient.GradientOrigin = glowOffset;
            borderGradient.Center = borderGradient.GradientOrigin;

            // Change the knob position
            knobPosition.X = knobPos.X;
            knobPosition.Y = knobPos.Y;

            // Update the current angle
            _angle = angle;

            // Inside the circle the distance is divided by MAX_DISTANCE and a send happens only
            // when the angle or distance moved by more than its step; past the edge the distance
            // is pinned at 1 and every move sends.
            if (distance <= 58)
            {
                _distance = distance / MAX_DISTANCE;
                // Check if angle and distance have changed
                if (!(Math.Abs(_prevAngle - angle) > ANGLE_STEP) && !(Math.Abs(_prevDistance - distance) > DISTANCE_STEP))
                {
                    return;
                }
                // Send a "move" command to the server
                StartPanTiltSend();
                _prevAngle = _angle;
                _prevDistance = _distance;
            }
            else
            {
                _distance = 1; //Max distance
                StartPanTiltSend();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Movement is not stopped here; CenterKnob_Completed stops it once the knob is back in the
        /// centre, so the loop keeps sending the last vector during the animation.
        /// </summary>
        private void Knob_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Release the mouse captured before
            Knob.ReleaseMouseCapture();

            // Move the knob back to center position (animation!)
            _centerKnob.Begin();

            if (borderGradient == null)
            {
                return;
            }

            // Move the gradient back to center
            borderGradient.GradientOrigin = new Point(0.5, 0.5);
            borderGradient.Center = borderGradient.GradientOrigin;
        }

        /// <summary>
        /// Called on the UI thread for step presses and from the background loop; the components
        /// are rounded to 3 decimals and sent as the dir array with the channel.
        /// </summary>
        private void SendMoveCommand(Vector3 pos)
        {
            var dir = new JsonArray
                        {
                            Math.Round(pos.X, 3),
                            Math.Round(pos.Y, 3),
                            Math.Round(pos.Z, 3)
                        };

            int chan = GetCurrentChannel();
            // No channel could be resolved, so the move is dropped without hiding the control.
            if (chan == -1)
            {
                return;
            }

            if (!IsPtzSupportedByCurrentChannel())
            {
                // The move loop also gets here, so hiding and stopping run on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.Visibility = Visibility.Collapsed;
                    StopMoving();
                }));
                return;
            }

            // Uuid carries this device's serial, while SendCommand addresses the message to the
            // encoder's serial.
            var message = new ServerMessage()
            {
                Type = CONTROL_NAME,
                Action = "move",
                Payload = new JsonObject
                {
                    ["ch"] = chan,
                    ["dir"] = dir
                },
                Uuid = FenraNorLib.DataManager.Instance.Serial
            };

            SendCommand(message);
        }

        /// <summary>
        /// Drops the message without notice when no encoder is available.
        /// </summary>
        private void SendCommand(ServerMessage message)
        {
            FenraNorLib.Encoder enc = GetEncoder();
            if (enc == null)
            {
                return;
            }
            CSEngine.Instance.SendJsonSetting(message, enc.Serial);
        }

        // Handle button events, such as displaying additional UI and sending commands
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Other methods call this with CloseHomeButton and a null event to return the buttons
            // to the zoom panel.
            if (sender == OpenHomeButton) // Show 'Home' ui
            {
                // Hide Zoom ui
                ZoomIconsContainer.Visibility = Visibility.Collapsed;
                // Show Home ui
                HomeIconsParent.Visibility = Visibility.Visible;
            }
            else if (sender == CloseHomeButton) // Show 'Zoom' container
            {
                // Show Zoom ui
                ZoomIconsContainer.Visibility = Visibility.Visible;
                // Hide Home ui
                HomeIconsParent.Visibility = Visibility.Collapsed;
            }
            else if (sender == AddHomeButton) // Add Home
            {
                SendChannelCommand("sh");
            }
            else if (sender == GoHomeButton) // Go to Home
            {
                SendChannelCommand("rh");
            }

            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unlike SendMoveCommand, the support check runs before the channel lookup and sets
        /// Visibility directly, so this runs from UI-thread callers.
        /// </summary>
        private void SendChannelCommand(string command)
        {
            if (!IsPtzSupportedByCurrentChannel())
            {
                this.Visibility = Visibility.Collapsed;
                return;
            }
            int chan = GetCurrentChannel();
            if (chan == -1)
            {
                return;
            }

            // Send the command for the current channel to the server
            var message = new ServerMessage()
            {
                Type = CONTROL_NAME,
                Action = command,
                Payload = new JsonObject
                {
                    ["ch"] = chan
                },
                Uuid = FenraNorLib.DataManager.Instance.Serial
            };

            SendCommand(message);
        }

        /// <summary>
        /// Works out a 1-based channel: -1 when it cannot, the single active input's number, 1 for
        /// a one-input encoder, a non-zero decode mode, 0 for the whole view, or the clicked
        /// quadrant in a four-channel view.
        /// </summary>
        public int GetChannelBasedOnSettings(int quadrantRequired)
        {
            FenraNorLib.Encoder encoder = GetEncoder();
            if (encoder == null)
            {
                return -1;
            }
            if (encoder.AllowedInput < 1 || encoder.Settings?.Encode?.Selected == null)
            {
                return -1;
            }

            var selectedEnc = encoder.Settings?.Encode?.Selected;
            int matchingEncIndex = -1;
            int matchingEncCount = 0;
            // Counts inputs whose name is not none and keeps the last such index. Example: [none,
            // hdmi, none] gives index 1 and count 1, so channel 2 is returned.
            for (int i = 0; i < selectedEnc.Count; i++)
            {
                if (selectedEnc[i].Name != "none")
                {
                    matchingEncIndex = i;
                    matchingEncCount++;
                }
            }

            if (matchingEncIndex == -1)
            {
                return -1;
            }

            // If we have a hit on only one input, set it directly
            if (matchingEncCount == 1)
            {
                return matchingEncIndex+1;
            }
            if (encoder.AllowedInput == 1)
            {
                return 1;
            }
            var dev = FenraNorLib.DataManager.Instance.GetThisDevice();

            // Check Decode Setting
            if (dev == null || dev.Settings?.Decode == null)
            {
                return -1;
            }

            var decode = dev.Settings.Decode;
            // Handle modes we need to handle one at a time
            if (decode.InMode != 0)
            {
                return decode.InMode;
            }
            if (decode.OutMode != 0)
            {
                return decode.OutMode;
            }

            // Handle all other modes
            if (!HasFourChannels || quadrantRequired == -1)
            {
                return 0;
            }
            return quadrantRequired;
        }


        private int GetCurrentChannel()
        {
            if (Channel != -1)
            {
                return Channel;
            }

            // Uses the quadrant from the last ShowPtzControl, so the channel follows where the
            // user clicked.
            return GetChannelBasedOnSettings(_lastQuadrant);
        }


        /// <summary>
        /// Acts only while a loop is live: it cancels first so no further move goes out, then sends
        /// stop. With no live loop nothing is sent.
        /// </summary>
        private void StopMoving()
        {
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
                SendChannelCommand("stop");
            }         
        }

        // Called when the "CenterKnob" animation-sequence is completed
        private void CenterKnob_Completed(object sender, EventArgs e)
        {
            // Reset the angle to 0 AFTER animation is completed
            _angle = _distance = 0;
            // Clearing the last-sent values as well makes the next drag start from zero.
            _prevAngle = _prevDistance = 0;

            StopMoving();

            if (borderGradient == null)
            {
                return;
            }
            // Move the gradient back to center
            borderGradient.GradientOrigin = new Point(0.5, 0.5);
            borderGradient.Center = borderGradient.GradientOrigin;
        }

        public bool HasFourChannels { get; set; } = false;
        /// <summary>
        /// Clearing the four-channel flag makes placement and channel choice fall back to the
        /// single view; any movement is stopped.
        /// </summary>
        public void Reset()
        {
            HasFourChannels = false;
            StopMoving();
        }
        /// <summary>
        /// The encoder must exist, be online, pass the version check against 4, 2, 130 and list a
        /// module under CONTROL_NAME. The channel's caps entry is checked too when a channel is
        /// passed or Channel is set.
        /// </summary>
        public bool HasPtzSupport(int channel = -1)
        {
            if (channel == -1)
            {
                channel = Channel;
            }

            FenraNorLib.Encoder enc = GetEncoder();
            if (enc == null  || !enc.IsGreaterVersionWithIgnoredMinor(4,2,130) || !enc.IsOnline)
            {
                return false;
            }

            if (enc.Settings?.Encode?.Modules == null || enc.Settings?.Encode?.Modules.Count == 0)
            {
                return false;
            }

            // Get root settings for module
            if (!enc.Settings.Encode.Modules.TryGetValue(CONTROL_NAME, out var rootJson))
            {
                return false;
            }

            // Do extra check here if a specific channel should be checked
            if (channel != -1)
            {
                if (!IsPtzSupportedByCurrentChannel(channel))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when there is no encoder or it has no module settings.
        /// </summary>
        JsonObject GetPtzJson()
        {
            JsonObject json = null;
            _ = GetEncoder()?.Settings?.Encode?.Modules?.TryGetValue(CONTROL_NAME, out json);
            return json;
        }

        /// <summary>
        /// Repositions the control for the parent's current size at the last quadrant; passing true
        /// re-checks support, so this can also show or hide it.
        /// </summary>
        public void Redraw(Grid parent)
        {
            if (_lastQuadrant == -1 || Resolution.X == 0 || Resolution.Y == 0)
            {
                return;
            }
            var parentSize = new Size(parent.ActualWidth, parent.ActualHeight);
            Rect scaledArea = CalculateAspectRatioPreservedArea(parentSize, Resolution.X / Resolution.Y);

            ShowPtzControl(_lastQuadrant, scaledArea,true);
        }

        /// <summary>
        /// Returns false only for a click outside the fitted video area, which also hides the
        /// control and forgets the quadrant. A second click on the same quadrant, or anywhere in a
        /// single view, while shown hides it; otherwise it is shown at the clicked quadrant.
        /// </summary>
        public bool ShowPtzControl(Grid parent, Point relativeMousePos, bool canShowPtz)
        {
            var parentSize = new Size(parent.ActualWidth, parent.ActualHeight);
            Rect scaledArea = CalculateAspectRatioPreservedArea(parentSize, Resolution.X / Resolution.Y);

            // Determine if the click is inside OpenGL area
            if (!scaledArea.Contains(relativeMousePos))
            {
                Console.WriteLine($"Click is outside the OpenGL area: {scaledArea.ToString()} {relativeMousePos.ToString()}");
                if (this.Visibility == Visibility.Visible)
                {
                    this.Visibility = Visibility.Collapsed;
                    Button_Click(CloseHomeButton, null);
                }

                _lastQuadrant = -1;
                StopMoving(); //Stop if moving
                return false;
            }

            if (!HasFourChannels)
            {
                if (this.Visibility == Visibility.Visible)
                {
                    this.Visibility = Visibility.Collapsed;
                    Button_Click(CloseHomeButton, null);
                    StopMoving();
                }
                else
                {
                    ShowPtzControl(0, scaledArea,canShowPtz);
                }
                return true;
            }

            // Translate click position to the scaled OpenGL area
            var scaledClickPosition = new Point(
                (relativeMousePos.X - scaledArea.Left) * (Resolution.X / scaledArea.Width),
                (relativeMousePos.Y - scaledArea.Top) * (Resolution.Y / scaledArea.Height));

            // Determine quadrant
            int newQuadrant = DetermineQuadrant(scaledClickPosition);
            // Check if clicked quadrant is the same as last and hide
            if (this.Visibility == Visibility.Visible && _lastQuadrant == newQuadrant)
            {
                this.Visibility = Visibility.Collapsed;
                Button_Click(CloseHomeButton, null);
            }
            else // Show on new quadrant
            {
                ShowPtzControl(newQuadrant, scaledArea, canShowPtz);
            }

            // Covers both the hide above and ShowPtzControl hiding for lack of support.
            if (this.Visibility == Visibility.Collapsed)
            {
                StopMoving(); //Stop if moving
            }

            return true;
        }

        /// <summary>
        /// Fits the target ratio inside the container and centres it. Example: container 1920x1200
        /// (1.6) and target 16:9 (about 1.78); the container is not wider, so the result is (0, 60,
        /// 1920, 1080).
        /// </summary>
        private Rect CalculateAspectRatioPreservedArea(Size containerSize, double targetAspectRatio)
        {
            double containerAspectRatio = containerSize.Width / containerSize.Height;
            double scaledWidth, scaledHeight;

            if (containerAspectRatio > targetAspectRatio)
            {
                // Container is wider than the target, fit to height
                scaledHeight = containerSize.Height;
                scaledWidth = scaledHeight * targetAspectRatio;
            }
            else
            {
                // Container is taller than the target, fit to width
                scaledWidth = containerSize.Width;
                scaledHeight = scaledWidth / targetAspectRatio;
            }

            double x = (containerSize.Width - scaledWidth) / 2;
            double y = (containerSize.Height - scaledHeight) / 2;

            return new Rect(x, y, scaledWidth, scaledHeight);
        }

        /// <summary>
        /// Splits at half the video resolution; a point on a midline goes to the right or lower
        /// quadrant.
        /// </summary>
        private int DetermineQuadrant(Point scaledClickPosition)
        {
            // Assuming the quadrants are split by half of the area's width and height
            double midpointX = Resolution.X / 2;
            double midpointY = Resolution.Y / 2;

            if (scaledClickPosition.X < midpointX && scaledClickPosition.Y < midpointY)
                return 1; // Top-left
            else if (scaledClickPosition.X >= midpointX && scaledClickPosition.Y < midpointY)
                return 2; // Top-right
            else if (scaledClickPosition.X < midpointX && scaledClickPosition.Y >= midpointY)
                return 3; // Bottom-left
            else if (scaledClickPosition.X >= midpointX && scaledClickPosition.Y >= midpointY)
                return 4; // Bottom-right
            else
                return 0; // Should not reach here
        }

        /// <summary>
        /// Changing quadrant returns the buttons to the zoom panel. The quadrant is stored before
        /// the support check because that check resolves the channel from it.
        /// </summary>
        private void ShowPtzControl(int quadrant, Rect scaledArea, bool canShowPtz)
        {
            if (_lastQuadrant != quadrant)
            {
                Button_Click(CloseHomeButton, null);
            }
            _lastQuadrant = quadrant;
            if (canShowPtz)
            {
                if (!IsPtzSupportedByCurrentChannel())
                {
                    this.Visibility = Visibility.Collapsed;
                    return;
                }
                this.Visibility = Visibility.Visible;
            }

            // The margin is set even when canShowPtz is false, using the ellipse's declared size
            // rather than its rendered size.
            var objectSize = new Size(ptzEllipse.Width, ptzEllipse.Height);
            var margin = CalculateMarginForQuadrantInScaledArea(scaledArea, quadrant, objectSize.Width, objectSize.Height);
            // Set Margin
            this.Margin = margin;
        }

        /// <summary>
        /// True only when the module JSON has a caps object keyed by the channel number as text,
        /// whose hasPtz value parses as true. Example: caps with key 2 holding hasPtz true gives
        /// true for channel 2; a missing key or false gives false.
        /// </summary>
        private bool IsPtzSupportedByCurrentChannel(int channel =-1)
        {
            if(channel == -1)
            {
                channel = GetCurrentChannel();
            }
            // Get root settings
            var rootJson = GetPtzJson();
            // Check if root contains caps
            if (!(rootJson?["caps"] is JsonObject capJson))
            {
                return false;
            }
            // Check if caps contain current channel
            if (!(capJson[channel.ToString()] is JsonObject chanJson))
            {
                return false;
            }
            // Check if current channel has ptz support
            bool hasPtz = false;
            if (!(chanJson["hasPtz"] is JsonValue ptzVal) || !(bool.TryParse(ptzVal.ToString(), out hasPtz) && hasPtz))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides a visible control when the encoder with this serial changed input channelIndex
        /// (0-based, hence the +1) and that is the current channel, or when the current channel no
        /// longer shows PTZ support.
        /// </summary>
        public void CheckVideoInputChangeEffect(string serial, int channelIndex)
        {
            if(this.Visibility == Visibility.Collapsed)
            {
                return;
            }
            FenraNorLib.Encoder enc = GetEncoder();
            if (enc?.Serial != serial)
            {
                return;
            }

            if (IsPtzSupportedByCurrentChannel() &&
                GetCurrentChannel() != (channelIndex + 1)) //Only reset if the changed channel is the active one
            {
                return;
            }

            // If we change video input, hide ptz
            this.Visibility = Visibility.Collapsed;
        }

        private void StepButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events raised from stylus or touch input are marked handled and dropped; only
            // a real mouse press reaches StepButton_TouchDown.
            if (e.StylusDevice != null)
            {
                e.Handled = true;
                return;
            }
            StepButton_TouchDown(sender, null);
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The first step goes out at once at full size; the loop then repeats the halved vector
        /// every 500 ms until release.
        /// </summary>
        private void PerformSteppedMove(Vector3 direction)
        {
            SendMoveCommand(direction);
            // Half speed for move - Or else we end up moving 2x step amount (and overshoot)
            var move = direction * 0.5f;
            // The press time lets StepButton_TouchUp hold a short tap until 300 ms have passed.
            _stepPressTime = DateTime.Now;
            lock (_syncLock)
            {
                _ptzMoveVector = move;
            }

            RunJoystickTask(500);
        }

        private void StepButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                e.Handled = true;
                return;
            }
            StepButton_TouchUp(sender, null);
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each button maps to a unit vector: Z is zoom, Y tilt (+1 up), X pan (+1 right); a sender
        /// that is none of them sends nothing.
        /// </summary>
        private void StepButton_TouchDown(object sender, TouchEventArgs e)
        {
            if (!IsPtzSupportedByCurrentChannel())
            {
                this.Visibility = Visibility.Collapsed;
                return;
            }

            if (sender == ZoomInButton)
            {
                PerformSteppedMove(new Vector3(0, 0, 1));
            }
            else if (sender == ZoomOutButton)
            {
                PerformSteppedMove(new Vector3(0, 0, -1));
            }
            else if (sender == MoveUpButton)
            {
                PerformSteppedMove(new Vector3(0, 1, 0));
            }
            else if (sender == MoveDownButton)
            {
                PerformSteppedMove(new Vector3(0, -1, 0));
            }
            else if (sender == MoveLeftButton)
            {
                PerformSteppedMove(new Vector3(-1, 0, 0));
            }
            else if (sender == MoveRightButton)
            {
                PerformSteppedMove(new Vector3(1, 0, 0));
            }
            if (e != null)
            {
                e.Handled = true;
            }
        }

        DateTime _stepPressTime = DateTime.MinValue;
        /// <summary>
        /// Example: released 120 ms after the press, it waits 180 ms on the thread pool, then
        /// resumes and calls StopMoving; at 300 ms or more it stops at once.
        /// </summary>
        private async void StepButton_TouchUp(object sender, TouchEventArgs e)
        {
            int ms = (int)(DateTime.Now - _stepPressTime).TotalMilliseconds;
            // Pause before stopping if the button is released too quickly
            if (ms < 300 && ms>0)
            {
                await Task.Run(() => Task.Delay(300 - ms).Wait());
            }
            StopMoving();
            if (e != null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Places the top-left so the control's centre sits in the middle of the quadrant, or of
        /// the whole area without four channels. Example: area (0, 60, 1920, 1080), quadrant 4 and
        /// a 200x200 object give origin (1440, 870) and margin (1340, 770).
        /// </summary>
        public Thickness CalculateMarginForQuadrantInScaledArea(Rect scaledArea, int quadrant, double objectWidth, double objectHeight)
        {
            Point origin = new Point();

            if (HasFourChannels)
            {
                origin.X = (quadrant == 2 || quadrant == 4) ? scaledArea.X + (3 * scaledArea.Width) / 4 : scaledArea.X + scaledArea.Width / 4;
                origin.Y = (quadrant == 3 || quadrant == 4) ? scaledArea.Y + (3 * scaledArea.Height) / 4 : scaledArea.Y + scaledArea.Height / 4;
            }
            else
            {
                origin.X = scaledArea.X + scaledArea.Width / 2;
                origin.Y = scaledArea.Y + scaledArea.Height / 2;
            }
            // Adjust for the object's dimensions to center it at the quadrant's origin
            double marginLeft = origin.X - objectWidth / 2;
            double marginTop = origin.Y - objectHeight / 2;

            return new Thickness(marginLeft, marginTop, 0, 0);
        }
    }
}
