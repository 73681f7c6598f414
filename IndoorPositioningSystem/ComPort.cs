/*
 * Wraps a serial port with a 128 KiB circular receive buffer that the DataReceived handler fills
 * and a dedicated parser thread drains. OnDataReceived copies pending bytes into the ring and
 * signals an AutoResetEvent. ParseData then moves bytes into the ReturnedData queue and either
 * hands that queue to the live-data delegate or builds CrcString into a length-prefixed frame and
 * checks its CRC. TxData flushes both directions, writes a command and polls receivedResponse
 * until the parser marks a verified frame or the timeout passes. The port must be opened through
 * OpenPort, because only that attaches the receive handler.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using IndoorPositioningSystem.Helper;
using Racelogic.Core;

namespace IndoorPositioningSystem
{
  internal class ComPort : IDisposable
  {
    /// <summary>
    /// Both indices wrap back to 0 when they reach this value, so the buffer is used as a ring.
    /// </summary>
    private const int rxBufferSize = 131072;

    // This is the index of the next value to be written by OnDataReceived() in a loop from 0 .. rxBufferSize
    private int writeIndex;

    // This is the index of the next value to be read from receivedDataBuffer
    private int readIndex;

    // this is just the anonymous lock for the WriteIndex operation
    private readonly object WriteIndexLock = new object();

    // anon lock for the ReadIndex
    private readonly object ReadIndexLock = new object();

    // anon lock for the receivedDataBuffer and ReturnedData when clearing
    private readonly object ReturnedDataLock = new object();

    // This allocates a fixed 128K buffer for coms
    private readonly byte[] receivedDataBuffer = new byte[rxBufferSize];

    // For live data parsing the data does not necessarily contain a valid CRC so impossible to tell total message
    // length, so the response extraction is bypassed and the returned data is just sent to the LiveDataParser
    // delegate.
    // This is a flag to indicate to the Tx() method that we've got a response.
    private bool receivedResponse;

    // The minimum length a response string can be
    private readonly int MinimumResponseLength = 10;

    // This is the auto reset event that is used to trigger a parsing of the receivedDataBuffer if it contains data 
    // to parse
    private AutoResetEvent ParserResetEvent = new AutoResetEvent(false);

    /// <summary>
    /// Receives the ReturnedData queue whenever ParseLiveData is true; it is invoked while
    /// ReturnedDataLock is held, so it consumes bytes from the queue under that lock.
    /// </summary>
    private Action<Queue<byte>> LiveDataParser;

    /// <summary>
    /// Volatile because the parser loop reads it while ClosePortAndCleanup clears it from another
    /// thread.
    /// </summary>
    private volatile bool ParsingRequired;

    private bool parseLiveData;
    private readonly object parseLiveDataLock = new object();
    private object PortLock { get; set; } = new object();
    /// <summary>
    /// Bytes moved out of the ring that are not yet consumed; any leftover after a frame stays here
    /// for the next one.
    /// </summary>
    private Queue<byte> ReturnedData { get; set; } = new Queue<byte>(1024);
    /// <summary>
    /// Accumulates the frame currently being assembled; after a verified frame TxData copies it as
    /// the response.
    /// </summary>
    private List<byte> CrcString = new List<byte>();
    /// <summary>
    /// Set when a full-length frame fails verification, so Timeout reports CrcError rather than
    /// Timeout; FlushRxTx clears it.
    /// </summary>
    private bool CrcError { get; set; }

    public ComPort(Action<Queue<byte>> liveDataParser)
    {
      LiveDataParser = liveDataParser;
      // 115200 baud, 8N1, no handshake, DTR asserted; a threshold of 1 raises DataReceived as soon
      // as any byte arrives. PortName is left for OpenPort to set.
      Port = new SerialPort()
      {
        WriteTimeout = 500,
        BaudRate = 115200,
        DataBits = 8,
        StopBits = StopBits.One,
        Handshake = Handshake.None,
        Parity = Parity.None,
        DtrEnable = true,
        ReceivedBytesThreshold = 1
      };
      // The parser thread runs from construction until ClosePortAndCleanup; ParsingRequired is set
      // before Start so the loop is entered.
      ParserThread = new Thread(ParseData) { Name = "ParserThread" };
      ParsingRequired = true;
      ParserThread.Start();
    }

    public bool ParseLiveData
    {
      get
      {
        return parseLiveData;
      }
      set
      {
        // Switching mode flushes everything, so bytes received under the old mode are never parsed
        // under the new one.
        lock (parseLiveDataLock)
        {
          parseLiveData = value;
          FlushRxTx();
        }
      }
    }

    internal int MaxRxCount { get; private set; }

    internal SerialPort Port { get; private set; }
    internal int RxCount
    {
      get
      {
        // Handles the wrapped case, e.g. writeIndex 10 and readIndex 131070 give 10 + 131072 -
        // 131070 = 12 bytes; each read also updates the MaxRxCount high-water mark.
        int rxCount = writeIndex >= readIndex ? writeIndex - readIndex : writeIndex + rxBufferSize - readIndex;
        if (rxCount > MaxRxCount)
        {
          MaxRxCount = rxCount;
        }
        return rxCount;
      }
    }
    internal bool IsOpen => Port.IsOpen;
    private Thread ParserThread { get; set; }
    private int ReadIndex
    {
      get
      {
        return readIndex;
      }
      set
      {
        lock (ReadIndexLock)
        {
          // Any value of rxBufferSize or more becomes 0, so ReadIndex++ at the last slot returns
          // to the start.
          readIndex = value < rxBufferSize ? value : 0;
        }
      }
    }
    private int WriteIndex
    {
      get
      {
        return writeIndex;
      }
      set
      {
        lock (WriteIndexLock)
        {
          writeIndex = value < rxBufferSize ? value : 0;
        }
      }
    }

    /// <summary>
    /// Detaches the handler first so no more bytes enter the ring, flushes until it is empty, then
    /// closes under PortLock. Returns false only if a step throws and true if the port was already
    /// closed.
    /// </summary>
    internal bool ClosePort()
    {
      bool success = true;
      if (IsOpen == true)
      {
        try
        {
          UnSubscribeToDataReceived();
          while (RxCount > 0)
          {
            FlushRxTx();
            Thread.Sleep(10);
          }
          lock (PortLock)
          {
            Port.Close();
          }
        }
        catch (Exception)
        {
          success = false;
        }
      }
      return success;
    }

    internal void ClosePortAndCleanup()
    {
      if (ParserThread != null)
      {
        // Clearing the flag and then setting the event wakes the parser from WaitOne for one last
        // pass, after which its loop exits.
        ParsingRequired = false;
        ParserResetEvent.Set();
      }

      ClosePort();
    }

    /// <summary>
    /// While crcString is shorter than the 10-byte header, bytes are pulled one at a time through
    /// AppendIfValidElseClear, which may reset the list. Once the header is complete, the length is
    /// read from it and WaitForResponse tries to finish the frame.
    /// </summary>
    internal bool ExtractResponse(Queue<byte> returnedData, List<byte> crcString)
    {
      var dataParsed = false;

      // is our message at least valid?
      if (crcString.Count < MinimumResponseLength)
      {
        if (returnedData.Count + crcString.Count >= MinimumResponseLength)
        {
          while (crcString.Count < MinimumResponseLength && returnedData.Count > 0)
          {
            crcString = crcString.AppendIfValidElseClear(returnedData.Dequeue());
          }
          if (crcString.Count >= MinimumResponseLength)
          {
            var messageLength = GetMessageLength(crcString);
            dataParsed = WaitForResponse(returnedData, crcString, messageLength);
          }
        }
      }
      else
      {
        var messageLength = GetMessageLength(crcString);
        dataParsed |= WaitForResponse(returnedData, crcString, messageLength);
      }
      return dataParsed;
    }

    internal int? GetMessageLength(List<byte> crcString)
    {
      // The length is 8 plus the little-endian 32-bit value in bytes 4–7; e.g. bytes 4..7 =
      // 0x10,0,0,0 give 8 + 16 = 24 bytes in total. It is null while fewer than 10 bytes are held.
      return crcString.Count >= MinimumResponseLength ? 8 + (crcString[7] << 24) + (crcString[6] << 16) + (crcString[5] << 8) + crcString[4] : null;
    }

    /// <summary>
    /// Closes the port first if it is open and changes the name only when a non-blank one is given.
    /// It makes up to 5 open attempts 200 ms apart; any exception ends the attempts and false is
    /// returned.
    /// </summary>
    internal bool OpenPort(string portName = null)
    {
      var success = false;
      try
      {
        if (IsOpen == true)
        {
          ClosePort();
        }
        if (!String.IsNullOrWhiteSpace(portName))
        {
          Port.PortName = portName;
        }
        for (var retries = 0; retries < 5; retries++)
        {
          Port.Open();
          if (IsOpen == true)
          {
            SubscribeToDataReceived();
            success = true;
            break;
          }
          else
          {
            Thread.Sleep(200);
          }
        }
      }
      catch { }
      return success;
    }

    /// <summary>
    /// Polls receivedResponse about every millisecond against the wall clock. The result is Success
    /// once the parser sets the flag; otherwise it is CrcError if a frame failed its check, else
    /// Timeout.
    /// </summary>
    internal TxDataResult Timeout(int timeoutMilliSeconds)
    {
      var txDataResult = TxDataResult.Success;
      var timeout = DateTime.Now.Ticks;
      var keepWaiting = true;
      var time = TimeSpan.FromMilliseconds(timeoutMilliSeconds);

      while ((receivedResponse == false) && (keepWaiting == true))
      {
        Thread.Sleep(1);
        if (TimeSpan.FromTicks(DateTime.Now.Ticks - timeout) > time)
        {
          keepWaiting = false;
          txDataResult = CrcError == true ? TxDataResult.CrcError : TxDataResult.Timeout;
        }
      }
      return txDataResult;
    }

    internal TxDataResult TxData(byte[] data, out List<byte> response, int timeoutMilliSeconds = 500, bool forceSuccess = false)
    {
      var txSuccess = TxDataResult.TxFail;
      response = new List<byte>();
      if (data != null && data.Length > 0)
      {
        if (IsOpen == true)
        {
          // Flushing clears stale bytes and CrcString, and receivedResponse is reset before the
          // write so only a reply to this command can end the wait.
          FlushRxTx();
          receivedResponse = false;
          Port.Write(data, 0, data.Length);

          // With forceSuccess, no reply is awaited and the response is read from whatever
          // CrcString holds at that moment; an empty or short one still counts as success.
          txSuccess = forceSuccess == true ? TxDataResult.Success : Timeout(timeoutMilliSeconds);
          if (txSuccess == TxDataResult.Success)
          {
            response = new List<byte>(CrcString);
            if (response.Count >= 4)
            {
              // An 'A' reply counts only if its byte 2 matches byte 2 of the command; 'N' gives
              // Nak; any other first byte leaves Success.
              if (response[0] == 'A')
              {
                txSuccess = response[2] == data[2] ? TxDataResult.Success : TxDataResult.ResponseError;
              }
              else if (response[0] == 'N')
              {
                txSuccess = TxDataResult.Nak;
              }
            }
            else
            {
              txSuccess = forceSuccess == true ? TxDataResult.Success : TxDataResult.ResponseError;
            }
          }
          else
          {
            // On failure the response holds the raw ring bytes from index 0 up to writeIndex,
            // which is what arrived since the flush reset writeIndex to 0.
            response = new List<byte>(writeIndex);
            for (int i = 0; i < writeIndex; i++)
            {
              response.Add(receivedDataBuffer[i]);
            }
          }
        }
        else
        {
          txSuccess = TxDataResult.PortClosed;
        }
      }
      else
      {
        txSuccess = TxDataResult.NoDataToSend;
      }
      return txSuccess;
    }

    /// <summary>
    /// The CRC with polynomial 0x1021 is given the bytes from index 8 onward and a length of Count
    /// - 10. It is compared with the last two bytes read low byte first. For a 24-byte frame that
    /// is 16 bytes with a length of 14.
    /// </summary>
    internal bool VerifyData(List<byte> data) => (Checksum.Calculate(data.GetRange(MinimumResponseLength - 2, data.Count - (MinimumResponseLength - 2)),
        (uint)(data.Count - MinimumResponseLength), 0x1021) == ((data[data.Count - 1] << 8) + data[data.Count - 2]));

    internal bool WaitForResponse(Queue<byte> returnedData, List<byte> crcString, int? messageLength)
    {
      bool dataParsed = false;
      // Acts only once enough bytes are on hand to complete the frame and takes no more than the
      // frame needs, leaving later bytes queued.
      if (messageLength != null && crcString.Count + returnedData.Count >= messageLength)
      {
        while (crcString.Count < messageLength && returnedData.Count > 0)
        {
          crcString.Add(returnedData.Dequeue());
        }
        if (crcString.Count == messageLength)
        {
          if (VerifyData(crcString) == true)
          {
            dataParsed = true;
            receivedResponse = true;
          }
          else
          {
            // After a failed CRC check, the partial frame is dropped so the search for the next
            // header starts from scratch, and CrcError is set.
            crcString.Clear();
            CrcError = true;
          }
        }
      }
      return dataParsed;
    }

    private void DiscardInBuffer()
    {
      Port.DiscardInBuffer();
    }

    private void DiscardOutBuffer()
    {
      Port.DiscardOutBuffer();
    }

    private void FlushRxTx()
    {
      // The receive handler holds PortLock and the parser thread ReturnedDataLock while they move
      // the indices, so both are taken before the indices are reset.
      lock (PortLock)
      {
        if (IsOpen == true)
        {
          DiscardOutBuffer();
          DiscardInBuffer();
        }
        lock (ReturnedDataLock)
        {
          ReadIndex = 0;
          WriteIndex = 0;
          ReturnedData.Clear();
          CrcString.Clear();
        }
      }
      CrcError = false;
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      // Runs on the serial event thread and drains every pending byte under PortLock, the same
      // lock FlushRxTx takes.
      lock (PortLock)
      {
        while (IsOpen == true && Port.BytesToRead > 0)
        {
          var bytesToRead = Port.BytesToRead;
          if (bytesToRead > rxBufferSize)
          {
            // If more bytes are waiting than the whole ring can hold, they are all thrown away.
            DiscardInBuffer();
          }
          else if (writeIndex + bytesToRead > rxBufferSize)
          {
            // Splits a read that crosses the end of the ring; e.g. writeIndex 131000 with 100
            // bytes gives wrapCount 28, so 72 bytes go at the end, 28 at the start, and writeIndex
            // becomes 28.
            var wrapCount = (writeIndex + bytesToRead) - rxBufferSize;
            Port.Read(receivedDataBuffer, writeIndex, bytesToRead - wrapCount);
            Port.Read(receivedDataBuffer, 0, wrapCount);
            WriteIndex = wrapCount;
          }
          else
          {
            Port.Read(receivedDataBuffer, writeIndex, bytesToRead);
            // Landing exactly on 131072 wraps to 0 through the setter.
            WriteIndex += bytesToRead;
          }
        }
      }
      // The signal is sent after the lock is released; the AutoResetEvent merges several signals
      // into one wake-up.
      ParserResetEvent.Set();
    }

    private void ParseData()
    {
      while (ParsingRequired == true)
      {
        try
        {
          ParserResetEvent.WaitOne();
        }
        catch (ThreadAbortException)
        {
        }
        try
        {
          int currentRxCount = -1;
          bool parseLiveData;
          lock (parseLiveDataLock)
          {
            // The mode is read once per wake-up and applies to the whole pass.
            parseLiveData = ParseLiveData;
          }
          // The loop repeats while RxCount after a pass differs from the count just drained; bytes
          // left behind are picked up on the next event.
          do
          {
            lock (ReturnedDataLock)
            {
              currentRxCount = RxCount;
              for (int i = 0; i < currentRxCount; i++)
              {
                ReturnedData.Enqueue(receivedDataBuffer[ReadIndex++]);
              }
              if (parseLiveData == false)
              {
                // Each call handles at most one frame; any bytes after it wait in ReturnedData.
                if ((ReturnedData.Count + CrcString.Count) >= MinimumResponseLength)
                {
                  ExtractResponse(ReturnedData, CrcString);
                }
              }
              else
              {
                LiveDataParser?.Invoke(ReturnedData);
              }
            }
          } while (RxCount != currentRxCount);
        }
        catch (Exception e)
        {
          // Exceptions are written to the console and the loop keeps running.
          Console.WriteLine(e.Message);
        }
      }
    }

    private void SubscribeToDataReceived()
    {
      Port.DataReceived += OnDataReceived;
    }

    private void UnSubscribeToDataReceived()
    {
      Port.DataReceived -= OnDataReceived;
    }

    #region IDisposable Support

    /// <summary>
    /// Disposal stops the parser thread and closes the port.
    /// </summary>
    void IDisposable.Dispose()
    {
      ClosePortAndCleanup();
    }

    #endregion IDisposable Support
  }
}
