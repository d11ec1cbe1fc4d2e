/*
 * Detects two-finger pinch zoom from a stream of touch positions. CalculateZoom gives the first
 * two distinct touch ids a slot each and records later positions. Once both slots hold five
 * samples, it compares the distance between their start points with the distance between their
 * latest points. A change of at least 2 sets DiffSigned and Center and restarts sampling.
 * IsHandled and HasExpired let callers tell whether touches within the last second belong to a
 * gesture.
 */
using System;
using System.Windows;

namespace FenraNor
{
    class TouchMoveZoom
    {
        long _lastEvent = 0;
        readonly TouchDevice _device1 = new TouchDevice();
        readonly TouchDevice _device2 = new TouchDevice();

        bool _isHandled = false;
        /// <summary>
        /// Reading the flag clears it, so each setting is reported to a single read.
        /// </summary>
        public bool IsHandled {
            get
            {
                var wasHandled = _isHandled;
                _isHandled = false;
                return wasHandled;
            }
        }
        public float DiffSigned = 0;
        public Point Center = new Point();

        private long GetCurrentMs()
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public void Reset()
        {
            _device1.Reset();
            _device2.Reset();
        }

        public bool HasExpired()
        {
            var now = GetCurrentMs();
            // Expired once more than 1000 ms have passed since the last update made while both
            // slots were occupied. Reset leaves this time unchanged.
            return _lastEvent + 1000 < now;
        }

        public bool CalculateZoom(int touchId, Point position)
        {
            var now = GetCurrentMs();
            // Any touch within a second of the last two-finger event is marked handled, even one
            // that only fills a slot.
            if (_lastEvent + 1000 > now)
            {
                _isHandled = true;
            }
            if (_device1.Id == -1 && _device2.Id != touchId)
            {
                _device1.Configure(touchId, position);
            }
            else if (_device2.Id == -1 && _device1.Id != touchId)
            {
                _device2.Configure(touchId, position);
            }
            if (_device1.Id != -1 && _device2.Id != -1)
            {
                // A third touch id arriving while both slots are taken empties both slots, ending
                // the gesture.
                if (_device1.Id != touchId && _device2.Id != touchId)
                {
                    _device1.Reset();
                    _device2.Reset();
                    return false;
                }
                _lastEvent = now;
                _isHandled = true;
                if (_device1.Id == touchId)
                {
                    _device1.UpdateCounter(position);
                }
                if (_device2.Id == touchId)
                {
                    _device2.UpdateCounter(position);
                }
                // Example: start points (0,0) and (100,0) with latest points (0,0) and (130,0)
                // give distances 100 and 130, so DiffSigned is 30 and Center is (50,0). Pinching
                // inward gives a negative value.
                if (_device1.Counter >= 5 && _device2.Counter >= 5)
                {
                    double startDistance = _device1.GetStartDistance(_device2);
                    double endDistance = _device1.GetEndDistance(_device2);
                    // Below 2 the counters keep running, so the next update compares the same
                    // start points against newer positions.
                    if (Math.Abs(startDistance - endDistance) < 2f)
                    {
                        return false;
                    }
                    DiffSigned = (float)(endDistance - startDistance);
                    // Center must be read before Configure replaces the start points.
                    Center = _device1.Center(_device2);
                    // Counters drop to zero, so the next position on each slot becomes its new
                    // start point and five fresh samples are needed.
                    _device1.Configure(_device1.EndPoint);
                    _device2.Configure(_device2.EndPoint);
                    return true;
                }
            }
            return false;
        }


        class TouchDevice
        {
            public Point StartPoint = new Point();
            public Point EndPoint = new Point();
            public int Id = -1;
            public int Counter = 0;

            public void Configure(int id, Point position)
            {
                Id = id;
                StartPoint = position;
                Counter = 0;
            }

            public void Configure(Point position)
            {
                StartPoint = position;
                Counter = 0;
            }

            public double GetStartDistance(TouchDevice other)
            {
                double x = other.StartPoint.X - StartPoint.X;
                double y = other.StartPoint.Y - StartPoint.Y;
                return Math.Sqrt(x * x + y * y);
            }

            public double GetEndDistance(TouchDevice other)
            {
                double x = other.EndPoint.X - EndPoint.X;
                double y = other.EndPoint.Y - EndPoint.Y;
                return Math.Sqrt(x * x + y * y);
            }

            public void Reset()
            {
                Id = -1;
                Counter = 0;
                StartPoint = new Point();
                EndPoint = new Point();
            }

            public void UpdateCounter(Point position)
            {
                // The first sample after Configure overwrites the start point, so the start is the
                // first position recorded while both slots are occupied.
                if (Counter == 0)
                {
                    StartPoint = position;
                }
                Counter++;
                EndPoint = position;
            }

            public Point Center(TouchDevice other)
            {
                double x = (this.StartPoint.X + other.StartPoint.X) / 2;
                double y = (this.StartPoint.Y + other.StartPoint.Y) / 2;
                return new Point(x, y);
            }
        }
    }
}
