using System;
using System.Collections.Generic;
using System.Text;

using ActiproSoftware.Windows;

using Racelogic.Core;
using Racelogic.Utilities;


namespace VPRS.ViewModels
{
    /// <summary>
    /// Create new view model for the Live Data screen.
    /// </summary>
    public class LiveViewModel : BasePropertyChanged
    {
        #region Fields
        private double? range = null;
        private byte? roverId = null;
        private byte? beaconId = null;
        private byte? status = null;
        private long lastUpdate = 0;
        private long oldTicks = 0;
        private DeferrableObservableCollection<double> rangeData = new DeferrableObservableCollection<double>();
        private double rangeMaximum = 0;
        private List<double> dataToAdd = new List<double>();
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the range value from the receiver.
        /// </summary>
        public double? Range
        {
            get { return this.range; }
            set
            {
                this.range = value;
                this.RaisePropertyChanged("Range");
            }
        }

        /// <summary>
        /// Gets a collection of range values to display on the chart.
        /// </summary>
        public DeferrableObservableCollection<double> RangeData
        {
            get { return this.rangeData; }
        }

        public double RangeMaximum
        {
            get { return this.rangeMaximum; }
            set
            {
                this.rangeMaximum = value;
                RaisePropertyChanged("RangeMaximum");
            }
        }

        public byte? RoverId
        {
            get { return this.roverId; }
            set
            {
                this.roverId = value;
                this.RaisePropertyChanged("RoverId");
            }
        }

        public byte? BeaconId
        {
            get { return this.beaconId; }
            set
            {
                this.beaconId = value;
                this.RaisePropertyChanged("BeaconId");
            }
        }

        public byte? Status
        {
            get { return this.status; }
            set
            {
                this.status = value;
                this.RaisePropertyChanged("Status");
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Initialises a new instance of the LiveViewModel class.
        /// </summary>
        internal LiveViewModel()
        {
        }
        #endregion

        #region Byte Stream Methods
        private List<byte> MsgString = new List<byte>(20);

        /// <summary>
        /// Determines the parameters to split the stream into and the start and end token.
        /// This information is passed to the CommandParser method.
        /// </summary>
        /// <param name="receivedData">Stream of bytes</param>
        internal void LiveDataParser(Queue<byte> receivedData)
        {
            var data = DetectMessage(receivedData);
            if (data.Length != 0)
            {
                ExtractData(data);
            }
        }

        /// <summary>
        /// Extracts a complete time of arrival message from the queue of data received from the VPR.
        /// 
        /// Time of arrival messages are terminated by a \r\n characters and are in the following form:
        /// 
        /// "Range,RoverID,BeaconID,Status\r\n" - The range value is a floating point number and the RoverID, BeaconID and Status are integer (byte) values.
        /// 
        /// This method will remove up to, and including the \r\n tokens from the data queue, but will only remove bytes until it finds a valid
        /// time of arrival message.
        /// </summary>
        /// <param name="receivedData">
        /// Raw device data in the form of a queue. Elements are dequeued from the front of the queue until either the end of a live data message is found
        /// or the queue is empty.
        /// </param>
        private byte[] DetectMessage(Queue<byte> receivedData)
        {
            var isMessageFound = false;
            var count = receivedData.Count;

            var returnData = new byte[0];
            try
            {
                // Only the bytes queued at entry are consumed, at most one message per call. Bytes
                // after a complete message stay queued for the next call.
                while (!isMessageFound && count-- > 0)
                {
                    MsgString.Add(receivedData.Dequeue());

                    // A message must start with a carriage return; otherwise drop the first byte to resynchronise.
                    if (MsgString.Count == 2 && MsgString[0] != '\r')
                    {
                        var secondByte = MsgString[1];
                        MsgString.Clear();
                        MsgString.Add(secondByte);
                    }

                    // A complete message is a leading "\r\n" pair, a body, and a trailing "\r\n".
                    // For example, "\r\n12.345,1,2,0\r\n" yields the 13-byte body "12.345,1,2,0".
                    if ((MsgString.Count > 2) && (MsgString[MsgString.Count - 2] == '\r') && (MsgString[MsgString.Count - 1] == '\n')) // do we have a complete (TOA) message?
                    {
                        isMessageFound = true;

                        // Strip the leading and trailing line terminators from the message to parse
                        returnData = new byte[Math.Max(MsgString.Count - 4, 0)];
                        // The body length is Count minus 4, for the two leading and two trailing
                        // terminator bytes. With Count of 3, which only happens when the leading
                        // CR is not followed by LF, the body is empty: no message is returned and
                        // the trailing pair starts the next one.
                        MsgString.CopyTo(2, returnData, 0, returnData.Length);

                        // Clear the message after extracting the appropriate data
                        MsgString.Clear();

                        // Keep the line terminators as the start of the next message
                        MsgString.Add((byte)'\r');
                        // The trailing terminator is re-used as the next message's leading pair,
                        // because the device sends one "\r\n" between consecutive messages.
                        MsgString.Add((byte)'\n');
                    }
                }
            }
            catch (Exception e)
            {
                var messageBuilder = new StringBuilder();

                for (Exception ex = e; ex != null; ex = ex.InnerException)
                {
                    messageBuilder.AppendLine(ex.Message);
                }

                // Exceptions are only written to the console, and an empty array is returned,
                // which LiveDataParser treats as no message.
                Console.WriteLine(messageBuilder.ToString());
            }

            return returnData;
        }

        /// <summary>
        /// Extracts the range time of arrival value from the device and passes it to the <see cref="UpdateData(VprsMessageEventArgs)"/> method.
        /// </summary>
        /// <param name="currentMessage">
        /// Line terminators removed. Starts with the time of arrival range value, followed either by a hexadecimal checksum
        /// or by the rover ID, beacon ID and status, all separated by ASCII commas.
        /// </param>
        private void ExtractData(byte[] currentMessage)
        {
            var positionOfDecimal = Array.IndexOf(currentMessage, (byte)'.');
            // The range is taken as everything up to three digits after the decimal point. If
            // there is no '.', IndexOf returns -1, so only the first three bytes are parsed.
            if (currentMessage.Length >= positionOfDecimal + 4)
            {
                var timeOfArrival = 0.0;
                byte? roverId = null;
                byte? beaconId = null;
                byte? status = null;

                // Only valid if value can be converted to a floating point value
                var rangeFound = double.TryParse(Encoding.ASCII.GetString(currentMessage, 0, positionOfDecimal + 4), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out timeOfArrival);
                if (rangeFound)
                {
                    // One comma means the body is "range,checksum". Three commas mean
                    // "range,rover,beacon,status". With two commas, the range is accepted without
                    // IDs.
                    var positionOfComma = Array.IndexOf(currentMessage, (byte)',', 0);
                    if (positionOfComma > -1)
                    {
                        var positionOfNextComma = Array.IndexOf(currentMessage, (byte)',', positionOfComma + 1);
                        if (positionOfNextComma > -1)
                        {
                            var positionOfLastComma = Array.IndexOf(currentMessage, (byte)',', positionOfNextComma + 1);
                            if (positionOfLastComma > -1)
                            {
                                // If any of the rover, beacon or status fields is not a valid byte
                                // (0 to 255), the range is still used and all three IDs stay null.
                                if (byte.TryParse(Encoding.ASCII.GetString(currentMessage, positionOfComma + 1, positionOfNextComma - (positionOfComma + 1)), out var roverData) &&
                                    byte.TryParse(Encoding.ASCII.GetString(currentMessage, positionOfNextComma + 1, positionOfLastComma - (positionOfNextComma + 1)), out var beaconData) &&
                                    byte.TryParse(Encoding.ASCII.GetString(currentMessage, positionOfLastComma + 1, currentMessage.Length - (positionOfLastComma + 1)), out var statusData))
                                {
                                    roverId = roverData;
                                    beaconId = beaconData;
                                    status = statusData;
                                }
                            }
                        }
                        else
                        {
                            // Parse the checksum - ignore this message if it is not hexadecimal or does not match
                            rangeFound = ushort.TryParse(Encoding.ASCII.GetString(currentMessage, positionOfComma + 1, currentMessage.Length - (positionOfComma + 1)), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var checksum) && checksum == (ushort)Checksum.Calculate(currentMessage, (uint)(positionOfDecimal + 4), 4129u);
                        }
                    }
                }

                if (rangeFound == true)
                {
                    this.UpdateData(new VprsMessageEventArgs(timeOfArrival, roverId, beaconId, status));
                }
            }
        }

        private void UpdateData(VprsMessageEventArgs e)
        {
            // The first message only sets lastUpdate, so its value is never charted.
            var newTicks = System.DateTime.Now.Ticks;

            // First data point received will reset the lastupdate as this is referenced in all calculations
            if (this.lastUpdate != 0)
            {
                dataToAdd.Add(e.Range);
                // Headroom of 10% above the largest range seen keeps the top point off the chart
                // edge. For example, 50.0 gives 55.0. The maximum never shrinks.
                rangeMaximum = Math.Max(rangeMaximum, e.Range * 1.1);

                // Values are buffered and pushed to the bindings at most every 100 ms. Range, IDs
                // and status show only the message that triggers the flush.
                if (new TimeSpan(newTicks - lastUpdate).TotalMilliseconds >= 100)
                {
                    // The collection update is deferred so that adding the batch and trimming it
                    // raise a single change to the chart.
                    this.rangeData.BeginUpdate();
                    this.Range = e.Range;
                    this.RoverId = e.RoverId;
                    this.BeaconId = e.BeaconId;
                    this.Status = e.Status;

                    this.rangeData.AddRange(this.dataToAdd);
                    this.dataToAdd.Clear();

                    // The chart keeps the newest 200 points, dropping the oldest first.
                    while (this.rangeData.Count > 200)
                    {
                        this.rangeData.RemoveAt(0);
                    }

                    this.RangeMaximum = rangeMaximum;

                    this.rangeData.EndUpdate();

                    this.lastUpdate = newTicks;
                }
            }
            else
            {
                this.lastUpdate = newTicks;
            }
            this.oldTicks = newTicks;
        }
        #endregion
    }
}
