/*
 * Builds command frames for a serial protocol: attributes on the enum members give each command
 * and command type a letter, and say which types each command accepts. GetCommandOrNull checks
 * that pairing, then joins the four-byte ASCII prefix to the length, payload and checksum from
 * ChecksummedData. ComPort.TxData sends these frames and reports its outcome as a TxDataResult.
 */
using System;
using System.Linq;
using System.Text;
using IndoorPositioningSystem.Helper;
using Racelogic.Core;

namespace IndoorPositioningSystem
{
  /// <summary>
  /// Read through GetAttribute on both enums to get the letter written into the frame prefix.
  /// </summary>
  internal class CommandCharacterAttribute : Attribute
  {
    public char Character { get; set; }
  }

  internal class SiteSetup
  {
    /// <summary>
    /// Flags, so one Command can declare several supported types in a bitmask.
    /// </summary>
    [Flags]
    internal enum CommandType
    {
      /// <summary>
      /// Type and command letters can coincide, as 'G' for Get and GenerationData; only their
      /// position in the prefix tells them apart.
      /// </summary>
      [CommandCharacter(Character = 'G')]
      Get = (1 << 0),
      [CommandCharacter(Character = 'S')]
      Set = (1 << 1),
      [CommandCharacter(Character = 'M')]
      Measurment = (1 << 2),
      [CommandCharacter(Character = 'O')]
      Other = (1 << 3)
    };

    /// <summary>
    /// Only the attribute letter reaches the frame, not the enum's numeric value. The letter lands
    /// at byte 2, which ComPort.TxData compares with byte 2 of an 'A' reply.
    /// </summary>
    internal enum Command
    {
      [CommandCharacter(Character = 'A')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      ReferenceAntennaDelay,

      [CommandCharacter(Character = 'B')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      BeaconId,

      [CommandCharacter(Character = 'C')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set | CommandType.Measurment | CommandType.Other)]
      Checksum,

      [CommandCharacter(Character = 'D')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      DiagnosticTable,

      [CommandCharacter(Character = 'E')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      BeaconMappingStart,

      [CommandCharacter(Character = 'F')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      BeaconMapping,

      [CommandCharacter(Character = 'G')]
      [CommandTypesSupported(Supports = CommandType.Get)]
      GenerationData,

      [CommandCharacter(Character = 'H')]
      [CommandTypesSupported(Supports = CommandType.Get)]
      GetFirmwareData,

      [CommandCharacter(Character = 'I')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Measurment | CommandType.Other)]
      SiteId,

      [CommandCharacter(Character = 'J')]
      [CommandTypesSupported(Supports = CommandType.Get)]
      ProtocolVersion,

      [CommandCharacter(Character = 'K')]
      [CommandTypesSupported(Supports = CommandType.Set)]
      EndDynamicUpload,

      [CommandCharacter(Character = 'L')]
      [CommandTypesSupported(Supports = CommandType.Set)]
      KeepQuiet,

      [CommandCharacter(Character = 'M')]
      [CommandTypesSupported(Supports = CommandType.Set)]
      StartDynamicUpload,

      [CommandCharacter(Character = 'N')]
      [CommandTypesSupported(Supports = CommandType.Get)]
      UnitInformation,

      [CommandCharacter(Character = 'P')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      PingTable,

      [CommandCharacter(Character = 'S')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set | CommandType.Measurment | CommandType.Other)]
      SiteConfiguration,

      [CommandCharacter(Character = 'U')]
      [CommandTypesSupported(Supports = CommandType.Get)]
      BeaconUniqueId,

      [CommandCharacter(Character = 'O')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      NextBeacon,

      [CommandCharacter(Character = 'Q')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      BeaconRow,

      [CommandCharacter(Character = 'W')]
      [CommandTypesSupported(Supports = CommandType.Get | CommandType.Set)]
      UwBRadioConfiguration,

      [CommandCharacter(Character = 'X')]
      [CommandTypesSupported(Supports = CommandType.Set)]
      ExitLpc
    };

    /// <summary>
    /// True only if every bit of commandType is among the command's supported types.
    /// </summary>
    internal bool CommandIsValid(CommandType commandType, Command command) => (command.GetAttribute<CommandTypesSupportedAttribute>().Supports & commandType) == commandType;

    internal string GetCommandAsString(CommandType commandType, Command command) => GetCommandAsString(commandType.GetAttribute<CommandCharacterAttribute>().Character, command.GetAttribute<CommandCharacterAttribute>().Character);

    /// <summary>
    /// Frame prefix is four ASCII bytes: type letter, space, command letter, space. Example:
    /// 'G','B' gives "G B ".
    /// </summary>
    internal string GetCommandAsString(char char1, char char2) => new StringBuilder().Append(char1).Append(' ').Append(char2).Append(' ').ToString();

    /// <summary>
    /// Example: Get with BeaconId and no data gives "G B ", then length 2 and a zero checksum, 10
    /// bytes in all.
    /// </summary>
    internal byte[] GetCommandOrNull(CommandType commandType, Command command, byte[] data = null)
    {
      // Example: Set with GenerationData fails, since Supports is Get only and Get & Set is 0, not
      // Set.
      if (CommandIsValid(commandType, command) == false)
      {
        return null;
      }
      // Returns null for a type/command pair the command's attribute does not allow.
      return Encoding.ASCII.GetBytes(GetCommandAsString(commandType, command)).Append(ChecksummedData(data));
    }

    /// <summary>
    /// Skips CommandIsValid, so any pair of letters is framed.
    /// </summary>
    internal byte[] GetCommand(char char1, char char2, byte[] data = null) => Encoding.ASCII.GetBytes(GetCommandAsString(char1, char2)).Append(ChecksummedData(data));

    /// <summary>
    /// Appends a length equal to payload plus 2 checksum bytes, then the payload, then a CRC using
    /// polynomial 0x1021. With no payload the length is 2 and the checksum 0, giving the 10-byte
    /// minimum frame.
    /// </summary>
    private byte[] ChecksummedData(byte[] data) =>
      (data != null && data.Length > 0) ?
          new byte[0].Append((uint)(data.Length + 2)).Append(data).Append((ushort)Checksum.Calculate(data, (uint)data.Length, 0x1021)) :
          new byte[0].Append(2U).Append((ushort)0);

    /// <summary>
    /// Supports holds a CommandType bitmask that CommandIsValid tests.
    /// </summary>
    private class CommandTypesSupportedAttribute : Attribute
    {
      public CommandType Supports { get; set; }
    }
  }

  /// <summary>
  /// Outcomes reported by ComPort.TxData for one send-and-reply exchange.
  /// </summary>
  public enum TxDataResult
  {
    /// <summary>
    /// Returned when data was given but the port is not open.
    /// </summary>
    PortClosed,
    TxFail,
    /// <summary>
    /// Returned for null or empty data, before the port is checked.
    /// </summary>
    NoDataToSend,
    /// <summary>
    /// No verified reply arrived within the timeout and no checksum failure was seen.
    /// </summary>
    Timeout,
    Success,
    /// <summary>
    /// Either an 'A' reply's command letter differs from the one sent, or a reply is shorter than 4
    /// bytes without forceSuccess.
    /// </summary>
    ResponseError,
    /// <summary>
    /// The reply starts with 'N'.
    /// </summary>
    Nak,
    /// <summary>
    /// Timed out after a checksum failure during the wait.
    /// </summary>
    CrcError,
    CommandNotSupportedByUnit,
    FailedOther
  };
}
