using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Racelogic.Core;
using Racelogic.Geodetics;
using Racelogic.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace IndoorPositioningSystem
{
	public class SystemSettings : BaseClass
	{
		#region Private Members

		internal const int MaximumNumberOfRoversAllowedVipsHighAccuracy = 3;
		private const int MaximumNumberOfRoversAllowedVipsHighDynamics = 5;

		private ObservableCollection<Beacon> beacons = [];

		private ModeType mode = ModeType.Auto;

		private OptionFlags options = OptionFlags.None;

		private OutputRate outputRateHz = OutputRate.OneHundredHz;

		private Beacon selectedBeacon = null;

		private int systemFilterLatency = 5;

		private ObservableCollection<Rover> rovers = [];

		#endregion

		#region "  Internal Helpers  "

		private List<Beacon> OriginalBeacons { get; set; } = [];

		private List<Rover> OriginalRovers { get; set; } = [];

		#endregion
		#region Constructor / Destructor

		/// <summary>
		/// Constructor for the System Serialization class
		/// </summary>
		public SystemSettings(VariantType variant, bool showTimeSlotSettings = false)
		{
			Variant = variant;
			ShowTimeslotSettings = showTimeSlotSettings;

			// Every configuration starts with one rover. The handler is attached afterwards, so
			// this first add raises no change notifications.
			rovers.Add(new Rover(rovers));

			rovers.CollectionChanged += Rovers_CollectionChanged;

			// Only VPRS starts with a beacon, since its rovers must each range to one.
			if (variant == VariantType.Vprs)
				Beacons.Add(new Beacon(beacons));

			// These snapshots form the baseline HasChanged compares against, so they must be taken
			// after the default units are added.
			CreateOriginalRovers();
			CreateOriginalBeacons();

			// This registration keeps the instance reachable from the messenger until Unregister
			// runs.
			Messenger.Default.Register<(Beacon, string)>(this, BeaconMessageHandler);
		}

		private void BeaconMessageHandler((Beacon, string) obj)
		{
			if (String.Equals(obj.Item2, "SetAsSelected"))
				SelectedBeacon = obj.Item1;
		}

		~SystemSettings()
		{
			if (rovers != null)
				rovers.CollectionChanged -= Rovers_CollectionChanged;

			Messenger.Default.Unregister<(Beacon, string)>(this);
		}

		#endregion

		#region Public Serializable Properties

		/// <summary>
		/// The collection of beacons
		/// </summary>
		[DataMember(Order = 2)]
		public ObservableCollection<Beacon> Beacons
		{
			get => beacons;
			set
			{
				beacons = value ?? [];
				RaisePropertyChanged(nameof(Beacons));
			}
		}

		/// <summary>
		/// The collection of rovers
		/// </summary>
		[DataMember(Order = 3)]
		public ObservableCollection<Rover> Rovers
		{
			get => rovers;
			set
			{
				rovers = value ?? [];
				RaisePropertyChanged(nameof(Rovers));
				RaisePropertyChanged(nameof(AvailableOutputRates));
			}
		}

		/// <summary>
		/// The output rate in Hz
		/// </summary>
		[DataMember(Order = 4)]
		public OutputRate OutputRateHz
		{
			get => outputRateHz;
			set
			{
				// For VIPS the new rate is broadcast; for VPRS a rate of 20 Hz or less forces block
				// beacon detection on.
				SetProperty(ref outputRateHz, value, ref hasChanged);
				if (Variant == VariantType.Vips)
				{
					Messenger.Default.Send(outputRateHz);
				}
				else if (outputRateHz <= OutputRate.TwentyHz)
				{
					IsBlockBeaconDetectionEnabled = true;
				}
			}
		}

		/// <summary>
		/// The VIPS system mode
		/// </summary>
		[DataMember(Order = 5)]
		public ModeType Mode
		{
			get => mode;
			set
			{
				SetProperty(ref mode, value, ref hasChanged);
				OnModeChanged?.Invoke();
			}
		}

		/// <summary>
		/// System Filter latency
		/// </summary>
		[DataMember(Order = 6)]
		public int SystemFilterLatency
		{
			get => systemFilterLatency;
			set => SetProperty(ref systemFilterLatency, value, ref hasChanged);
		}

		/// <summary>
		/// The bitwise combination of SystemSettings options
		/// </summary>
		[DataMember(Order = 7)]
		public OptionFlags Options
		{
			get => options;
			private set
			{
				SetProperty(ref options, value, ref hasChanged);
				// The flag-based properties below are derived from Options, so all three are
				// refreshed on every change.
				RaisePropertyChanged(nameof(IsBlockBeaconDetectionEnabled));
				RaisePropertyChanged(nameof(EnableElevationCorrection));
				RaisePropertyChanged(nameof(IsStudioLedModeEnabled));
			}
		}

		/// <summary>
		/// Gets a list of the available modes
		/// </summary>
		public ReadOnlyCollection<ModeType> AvailableModes
		{
			get
			{
				var availableModes = new List<ModeType>(3) { ModeType.HighAccuracy, ModeType.HighDynamics };
				// Auto is offered only while there are at most three rovers.
				if (TotalNumberOfSystems <= MaximumNumberOfRoversAllowedVipsHighAccuracy)
					availableModes.Insert(0, ModeType.Auto);

				return new ReadOnlyCollection<ModeType>(availableModes);
			}
		}

		/// <summary>
		/// Gets a list of the available output rates
		/// </summary>
		public ReadOnlyCollection<OutputRate> AvailableOutputRates
		{
			get
			{
				var availableOutputRates = new List<OutputRate>() { OutputRate.TwentyFiveHz };
				// With 1 to 2 rovers, 100, 50 and 25 Hz are offered; with 3 to 4, 50 and 25; with
				// 5 or more, only 25. The list is ordered fastest first.
				if (TotalNumberOfSystems < 5)
					availableOutputRates.Insert(0, OutputRate.FiftyHz);
				if (TotalNumberOfSystems < 3)
					availableOutputRates.Insert(0, OutputRate.OneHundredHz);

				return new ReadOnlyCollection<OutputRate>(availableOutputRates);
			}
		}

		/// <summary>
		/// Gets if the system has been modified since last save
		/// </summary>
		public override bool HasChanged
		{
			// Unsaved changes include this object's own flag, any unit's own flag, and any
			// difference in count or content against the snapshots.
			get => base.HasChanged || HaveBeaconsChanged(beacons, OriginalBeacons) || HaveRoversChanged(rovers, OriginalRovers);
			protected internal set => base.HasChanged = value;
		}

		/// <summary>
		/// Gets or sets if block beacon detection will be enabled
		/// </summary>
		public bool IsBlockBeaconDetectionEnabled
		{
			get => (Options & OptionFlags.EnableBlockBeaconDetection) == OptionFlags.EnableBlockBeaconDetection;
			set
			{
				if (value)
					Options |= OptionFlags.EnableBlockBeaconDetection;
				else
					Options &= ~OptionFlags.EnableBlockBeaconDetection;

				RaisePropertyChanged(nameof(IsBlockBeaconDetectionEnabled));
			}
		}

		/// <summary>
		/// Gets or sets the elevation correction options
		/// </summary>
		public OptionFlags EnableElevationCorrection
		{
			// Elevation correction is whatever remains in Options after the block-detection and
			// studio-LED bits are removed.
			get => Options & ~(OptionFlags.EnableBlockBeaconDetection | OptionFlags.EnableStudioLedMode);
			set
			{
				// The two elevation bits are cleared first so that turning one off actually
				// removes it; the other flags are left untouched.
				Options &= ~(OptionFlags)(CorrectionFlags.BeaconElevations | CorrectionFlags.RoverElevations);
				Options |= value & ~(OptionFlags.EnableBlockBeaconDetection | OptionFlags.EnableStudioLedMode);
				RaisePropertyChanged(nameof(EnableElevationCorrection));
			}
		}

		/// <summary>
		/// Gets or sets if the Studio LED mode will be enabled
		/// </summary>
		public bool IsStudioLedModeEnabled
		{
			get => (Options & OptionFlags.EnableStudioLedMode) == OptionFlags.EnableStudioLedMode;
			set
			{
				if (value)
					Options |= OptionFlags.EnableStudioLedMode;
				else
					Options &= ~OptionFlags.EnableStudioLedMode;

				RaisePropertyChanged(nameof(IsStudioLedModeEnabled));
			}
		}

		/// <summary>
		/// Gets o sets the currently selected beacon
		/// </summary>
		public Beacon SelectedBeacon
		{
			get => selectedBeacon;
			set
			{
				selectedBeacon = value;
				RaisePropertyChanged(nameof(SelectedBeacon));
			}
		}

		#endregion

		public bool ShowTimeslotSettings { get; private set; }

		#region Public Non-Serializable Properties

		public byte TotalNumberOfSystems => (byte)rovers.Count;

		public VariantType Variant { get; private set; }

		internal Action OnModeChanged { get; set; }

		/// <summary>
		/// In VIPS, Auto allows as many rovers as HighDynamics (5), and only HighAccuracy limits it
		/// to 3.
		/// </summary>
		private int MaximumNumberOfRoversAllowed => Variant == VariantType.Vprs
						? 5
						: Mode == ModeType.HighDynamics || Mode == ModeType.Auto
							? MaximumNumberOfRoversAllowedVipsHighDynamics
							: MaximumNumberOfRoversAllowedVipsHighAccuracy;

		#endregion

		#region Public Functions

		/// <summary>
		/// Gets a unit from a bluetooth device name
		/// </summary>
		/// <param name="deviceName">Device name</param>
		/// <returns>IVipsUnit</returns>
		public IVipsUnit GetIVipsUnitFromBluetoothDeviceName(string deviceName)
		{
			// Rovers are searched before beacons, so a name matching both resolves to the rover.
			IVipsUnit unit = Site.GetIVipsUnitFromBluetoothDeviceName(deviceName, Rovers);

			if (unit == null)
				unit = Site.GetIVipsUnitFromBluetoothDeviceName(deviceName, Beacons);

			return unit;
		}

		/// <summary>
		/// Checks if a collection contains a specified unit
		/// </summary>
		/// <param name="unitType">Type of unit</param>
		/// <param name="identifier">Identifier of unit</param>
		/// <returns>Boolean</returns>
		public bool ContainsUnit(ConnectedUnitType unitType, uint identifier)
		{
			bool found = false;

			if (unitType == ConnectedUnitType.Rover)
			{
				foreach (Rover r in rovers.Where(r => r.Identifier == identifier))
					found = true;
			}
			else
			{
				foreach (Beacon r in beacons.Where(b => b.Identifier == identifier))
					found = true;
			}

			return found;
		}

		/// <summary>
		/// Checks if the SystemSettings is valid
		/// </summary>
		/// <param name="error">Error messages</param>
		/// <returns>Boolean</returns>
		public bool IsValid(out string error)
		{
			bool result = true;
			StringBuilder errors = new();
			// Rovers and beacons share one identifier space, so a beacon reusing a rover's
			// identifier is reported as a duplicate.
			List<uint> identifiers = new(rovers.Count + beacons.Count);
			List<uint> badList = new(rovers.Count + beacons.Count);

			foreach (Rover r in rovers)
			{
				if (identifiers.Contains(r.Identifier))
				{
					result = false;
					// Each duplicated identifier is reported only once, however many units share
					// it.
					if (!badList.Contains(r.Identifier))
					{
						badList.Add(r.Identifier);
						errors.AppendLine(string.Format(Resources.IdentifierUsedByMultipleUnits, r.Identifier));
					}
				}
				else
					identifiers.Add(r.Identifier);

				if (Variant == VariantType.Vprs && r.BeaconToRangeTo is null)
				{
					result = false;
					errors.AppendLine(string.Format(Resources.RoverDoesNotHaveBeaconToRangeTo, r.Identifier));
				}
			}

			// Beacons are checked only when every rover passed.
			if (result == true)
			{
				foreach (Beacon b in beacons)
				{
					if (identifiers.Contains(b.Identifier))
					{
						result = false;
						if (!badList.Contains(b.Identifier))
						{
							badList.Add(b.Identifier);
							errors.AppendLine(string.Format(Resources.IdentifierUsedByMultipleUnits, b.Identifier));
						}
					}
					else
						identifiers.Add(b.Identifier);
				}
			}

			error = errors.ToString();
			return result;
		}

		public byte[] RoverAsByteArray(Rover rover, int protocolVersion, ModeType vipsMode = ModeType.HighDynamics)
		{
			// Time slots are computed from the rover's place in this collection, so foreign rovers
			// are rejected.
			if (!Rovers.Contains(rover))
				throw new ArgumentException("RoverAsByteArray - Rovers collection does not contain specified rover.");

			byte startSlot = TimeSlots.GetStartSlot(this, rover, vipsMode);
			byte endSlot = TimeSlots.GetEndSlot(this, rover, vipsMode);
			byte totalNumberOfTimeSlots = TimeSlots.GetTotalNumberOfTimeSlots(this, rover, vipsMode);
			// Byte layout: rover FriendlyIdentifier + 249 (wraps past 255, so 7 gives 0), total
			// slots, start slot, end slot, then the ranging beacon's FriendlyIdentifier for VPRS
			// or 0x00 otherwise. The first five bytes are built in this fixed order.
			List<byte> result = new() { (byte)(rover.FriendlyIdentifier + 249), totalNumberOfTimeSlots, startSlot, endSlot, Variant == VariantType.Vprs ? rover.BeaconToRangeTo.FriendlyIdentifier : (byte)0x00 };
			if (protocolVersion > 0)
				result.Append(Variant == VariantType.Vprs ? Convert.ToSingle(rover.DelayMetres) : 0);
			result.Append((byte)Variant);
			return [.. result];
		}

		/// <summary>
		/// Determines whether Add Beacon command can execute
		/// </summary>
		/// <param name="param">Command parameter</param>
		/// <returns>True if the command can execute</returns>
		public bool CanAddBeacon(object param)
		{
			// add beacon if beacons.Count is less than max Beacons allow AND param == null OR param is beacons.Last()
			return beacons.Count < (Variant == VariantType.Vprs ? MaximumNumberOfRoversAllowed : Site.MaximumNumberOfBeaconsAllowed) && (param == null || (param is Beacon b && beacons.IndexOf(b) == beacons.Count - 1));
		}

		/// <summary>
		/// Determines whether Add Rover command can execute
		/// </summary>
		/// <param name="param">Command parameter</param>
		/// <returns>True if the command can execute</returns>
		public bool CanAddRover(object param)
		{
			// add rover if rovers.Count is less than max Rovers allow AND param == null OR param is rovers.Last()
			return rovers.Count < MaximumNumberOfRoversAllowed && (param == null || (param is Rover r && rovers.IndexOf(r) == rovers.Count - 1));
		}

		/// <summary>
		/// Determines whether Remove Beacon command can execute
		/// </summary>
		/// <param name="param">Command parameter</param>
		/// <returns>True if the command can execute</returns>
		public bool CanRemoveBeacon(object param)
		{
			Beacon beaconToRemove = param as Beacon;
			bool result = beaconToRemove != null && beacons.Count > 1 && beacons.Contains(beaconToRemove);
			if (result)
			{
				foreach (Rover r in rovers.Where(r => r.BeaconToRangeTo == beaconToRemove))
				{
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Determines whether Remove Rover command can execute
		/// </summary>
		/// <param name="param">Command parameter</param>
		/// <returns>True if the command can execute</returns>
		public bool CanRemoveRover(object param) => rovers.Count > 1;

		public List<Beacon> CopyBeacons(IList<Beacon> data)
		{
			var result = new List<Beacon>(data.Count);
			foreach (Beacon b in data)
			{
				result.Add(new Beacon(b.Beacons)
				{
					Identifier = b.Identifier,
					XMetres = b.XMetres,
					YMetres = b.YMetres,
					UpMetres = b.UpMetres,
					DelayMetres = b.DelayMetres,
					IsUsedForRanging = b.IsUsedForRanging,
				});
			}

			return result;
		}

		public override void ClearHasChanged()
		{
			// Unit statuses and flags are reset before the snapshots are retaken, so the new
			// baseline matches the cleared state.
			foreach (Beacon b in beacons)
			{
				b.Status = BeaconStatus.NotSet;
				b.ClearHasChanged();
			}

			foreach (Rover r in rovers)
			{
				r.Status = BeaconStatus.NotSet;
				r.ClearHasChanged();
			}

			CreateOriginalBeacons();
			CreateOriginalRovers();

			// The base flag is cleared last, once the collection diffs agree with the new
			// snapshots.
			base.ClearHasChanged();
		}

		public void CreateOriginalBeacons() => OriginalBeacons = CopyBeacons(beacons);

		public List<Rover> CopyRovers(IList<Rover> data)
		{
			var result = new List<Rover>(data.Count);
			foreach (Rover r in data)
			{
				result.Add(new Rover(r.Rovers)
				{
					Identifier = r.Identifier,
					BeaconToRangeTo = r.BeaconToRangeTo,
				});
			}

			return result;
		}

		public void CreateOriginalRovers() => OriginalRovers = CopyRovers(rovers);

		/// <summary>
		/// Executes Add Beacon command
		/// </summary>
		/// <param name="param">Command parameter</param>
		public void ExecuteAddBeacon(object param) => Beacons.Add(new Beacon(Beacons));

		/// <summary>
		/// Executes Add Rover commands
		/// </summary>
		/// <param name="param">Command parameter</param>
		public void ExecuteAddRover(object param)
		{
			Rovers.Add(new Rover(Rovers));
			// Friendly identifiers are re-raised for every rover because the count changed.
			foreach (var r in rovers)
				r.RefreshProperty(nameof(r.FriendlyIdentifier));
			RaisePropertyChanged(nameof(AvailableOutputRates));
			// If the current rate is no longer allowed for the new rover count, it drops to the
			// fastest rate still allowed.
			if (!AvailableOutputRates.Contains(OutputRateHz))
			{
				OutputRateHz = AvailableOutputRates[0];
			}
		}

		/// <summary>
		/// Executes Remove Beacon command
		/// </summary>
		/// <param name="param">Command parameter</param>
		public void ExecuteRemoveBeacon(object param)
		{
			if (param is Beacon b && beacons.Contains(b))
				beacons.Remove(b);

			// The remaining beacons refresh their friendly identifiers after a removal.
			foreach (Beacon be in beacons)
				be.RefreshProperty(nameof(be.FriendlyIdentifier));
		}

		/// <summary>
		/// Executes Remove Rover command
		/// </summary>
		/// <param name="param">Command parameter</param>
		public void ExecuteRemoveRover(object param)
		{
			if (param is Rover r && rovers.Contains(r))
			{
				rovers.Remove(r);
				foreach (Rover ro in rovers)
					ro.RefreshProperty(nameof(ro.FriendlyIdentifier));
				RaisePropertyChanged(nameof(AvailableOutputRates));
			}
		}

		private bool HaveBeaconsChanged(IList<Beacon> current, IList<Beacon> original)
		{
			var result = current?.FirstOrDefault(b => b.HasChanged) != null;

			if (!result)
			{
				// A null list on exactly one side counts as changed; items are compared pairwise
				// by position, so reordering also counts as a change.
				result = (current is null && original != null) || (current != null && original is null);
				if (!result)
				{
					if (current.Count != original.Count)
						result = true;
					else
					{
						for (var i = 0; i < current.Count; i++)
						{
							if (current[i].IsModified(original[i]))
							{
								result = true;
								break;
							}
						}
					}
				}
			}

			return result;
		}

		private bool HaveRoversChanged(IList<Rover> current, IList<Rover> original)
		{
			var result = current?.FirstOrDefault(b => b.HasChanged) != null;

			if (!result)
			{
				result = (current is null && original != null) || (current != null && original is null);
				if (!result)
				{
					if (current.Count != original.Count)
						result = true;
					else
					{
						for (var i = 0; i < current.Count; i++)
						{
							if (current[i].IsModified(original[i]))
							{
								result = true;
								break;
							}
						}
					}
				}
			}

			return result;
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// Deserialization does not run the constructor, so back-references and the collection
		/// handler are restored here.
		/// </summary>
		[OnDeserialized]
		private void OnDataContractDeserialized(StreamingContext context)
		{
			// Set Beacons
			if (beacons?.Count > 0)
			{
				foreach (Beacon b in beacons)
					b.SetBeacons(beacons);
			}

			// Set Rovers
			if (rovers?.Count > 0)
			{
				foreach (Rover rover in rovers)
				{
					rover.SetRovers(rovers);
					// This must run after the beacons are restored. A rover whose stored
					// identifier matches no beacon gets null.
					rover.BeaconToRangeTo = beacons?.FirstOrDefault(b => b.FriendlyIdentifier == rover.BeaconToRangeToIdentifier);
				}
			}

			rovers.CollectionChanged += Rovers_CollectionChanged;
		}

		private void Rovers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// The available modes depend on the rover count and are refreshed on every add or
			// remove.
			RaisePropertyChanged(nameof(AvailableModes));
			RaisePropertyChanged(nameof(Rovers));
		}

		#endregion
	}

	internal class TimeSlots
	{
		#region "  VPRS  "

		private class Vprs
		{
			private static byte GetSystemTotalTimeSlots(byte totalNumberOfSystems, byte systemNumber, OutputRate outputRateHz)
			{
				byte result = 0;
				byte totalNumberOfTimeSlots = GetTotalNumberOfTimeSlots(outputRateHz);

				if (systemNumber == totalNumberOfSystems)
				{
					// The last system also takes the remainder slots. For example, with 8 slots
					// and 3 systems, 2 - 1 + 8%3 = 3.
					result = (byte)((totalNumberOfTimeSlots / totalNumberOfSystems) - 1 + (totalNumberOfTimeSlots % totalNumberOfSystems));
				}
				else
				{
					result = (byte)((totalNumberOfTimeSlots / totalNumberOfSystems) - 1);
				}

				return result;
			}

			/// <summary>
			/// The integer division 1000 / rate truncates before the division by 1.25. For example,
			/// a rate casting to 100 gives 1000/100 = 10, and 10/1.25 = 8 slots.
			/// </summary>
			internal static byte GetTotalNumberOfTimeSlots(OutputRate outputRateHz) => (byte)((1000 / (byte)outputRateHz) / 1.25);

			internal static byte GetEndSlot(byte totalNumberOfSystems, byte systemNumber, OutputRate outputRateHz)
			{
				byte result = 0;
				// The last system always ends on the final slot, whatever remainder the equal
				// split leaves. With 8 slots that is slot 7.
				if (systemNumber == totalNumberOfSystems)
				{
					result = (byte)(GetTotalNumberOfTimeSlots(outputRateHz) - 1);
				}
				else
				{
					result = (byte)(GetStartSlot(totalNumberOfSystems, systemNumber, outputRateHz) + GetSystemTotalTimeSlots(totalNumberOfSystems, systemNumber, outputRateHz) - 1);
				}
				return result;
			}

			/// <summary>
			/// A single system starts at slot 0; otherwise each system gets an equal block offset
			/// by one. For example, with 8 slots and 3 systems, 8/3 = 2, so system 2 starts at
			/// 2*1+1 = 3.
			/// </summary>
			internal static byte GetStartSlot(byte totalNumberOfSystems, byte systemNumber, OutputRate outputRateHz) => totalNumberOfSystems == 1
							? (byte)0
							: (byte)((GetTotalNumberOfTimeSlots(outputRateHz) / totalNumberOfSystems) * (systemNumber - 1) + 1);

			internal static bool IsValid(SystemSettings systemSettings, OutputRate outputRateHz, out string error)
			{
				bool result = true;
				StringBuilder errors = new();
				byte totalNumberOfTimeSlots = GetTotalNumberOfTimeSlots(outputRateHz);

				if (totalNumberOfTimeSlots < 1 || totalNumberOfTimeSlots > 32)
					errors.AppendLine("Total number of timeslots must be between 1 and 32.");

				if (systemSettings.Rovers.Count < 1)
					errors.AppendLine("There must be at least one Rover defined.");

				if (systemSettings.Rovers.Count < systemSettings.Beacons.Count)
					errors.AppendLine("Number of Beacons excceds number of Rovers.");

				byte startTimeSlot;
				byte endTimeSlot;
				// The loop index starts at 0, while GetStartSlot and GetEndSlot treat system
				// number 1 as the first system and compare against the total count, so they are
				// given i + 1.
				for (byte i = 0; i < systemSettings.Rovers.Count; i++)
				{
					startTimeSlot = GetStartSlot((byte)systemSettings.Rovers.Count, (byte)(i + 1), outputRateHz);
					endTimeSlot = GetEndSlot((byte)systemSettings.Rovers.Count, (byte)(i + 1), outputRateHz);

					// With more than one system, start slots must be at least 1, because slot 0 is
					// used only by a lone system.
					if (startTimeSlot < (systemSettings.Rovers.Count == 1 ? 0 : 1) || startTimeSlot > totalNumberOfTimeSlots)
						errors.AppendLine($"System {i + 1} : Start slot ({startTimeSlot}) must be between 1 and total number of time slots ({totalNumberOfTimeSlots})");

					if (endTimeSlot < 1 || endTimeSlot > totalNumberOfTimeSlots)
						errors.AppendLine($"System {i + 1} : End slot ({endTimeSlot}) must be between 1 and total number of time slots ({totalNumberOfTimeSlots})");

					if (!(endTimeSlot > startTimeSlot))
						errors.AppendLine($"System {i + 1} : End slot ({endTimeSlot}) must be greater than start slot ({startTimeSlot}).");
				}

				error = errors.ToString();
				result = errors.Length == 0;
				return result;
			}
		}

		#endregion

		#region "  VIPS  "

		public class Vips
		{
			#region Private Functions

			/// <summary>
			/// Gets the total number of timeslots for a given mode and number of rovers
			/// </summary>
			/// <param name="mode">Mode</param>
			/// <param name="totalNumberOfRovers">1-3 for High Accuracy, 1-5 for High Dynamics</param>
			/// <param name="roverNumber">The order in the list that the rover is</param>
			/// <returns>Total number of time slots</returns>
			/// <exception cref="ArgumentOutOfRangeException">Number of rovers is out of range</exception>
			internal static byte GetTotalNumberOfTimeSlots(ModeType mode, byte totalNumberOfRovers, byte roverNumber)
			{
				byte result = 0;

				// Hard coded as per protocol
				switch (mode)
				{
					case ModeType.HighAccuracy:
						switch (totalNumberOfRovers)
						{
							case 1:
								result = 6;
								break;
							case 2:
								result = 10;
								break;
							case 3:
								result = 9;
								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(totalNumberOfRovers), "Valid range is 1 - 3");
						}

						break;
					case ModeType.HighDynamics:
						switch (totalNumberOfRovers)
						{
							case 1:
								result = 6;
								break;
							// Two and four rovers share 12 slots, and three and five share 15. For
							// example, 4 rovers get 12/4 = 3 slots each.
							case 2:
							case 4:
								result = 12;
								break;
							case 3:
							case 5:
								result = 15;
								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(totalNumberOfRovers), "Valid range is 1 - 5");
						}

						break;
				}

				return result;
			}

			/// <summary>
			/// Gets the end time slot for a given mode and number of rovers
			/// </summary>
			/// <param name="mode">Mode</param>
			/// <param name="totalNumberOfRovers">1-3 for High Accuracy, 1-5 for High Dynamics</param>
			/// <param name="roverNumber">The order in the list that the rover is</param>
			/// <returns>End time slot</returns>
			internal static byte GetEndSlot(ModeType mode, byte totalNumberOfRovers, byte roverNumber) => Convert.ToByte(GetStartSlot(mode, totalNumberOfRovers, roverNumber) + SlotsPerRover(totalNumberOfRovers, GetTotalNumberOfTimeSlots(mode, totalNumberOfRovers, roverNumber)) - 1);

			/// <summary>
			/// Gets the start time slot for a given mode and number of rovers
			/// </summary>
			/// <param name="mode">Mode</param>
			/// <param name="totalNumberOfRovers">1-3 for High Accuracy, 1-5 for High Dynamics</param>
			/// <param name="roverNumber">The order in the list that the rover is</param>
			/// <returns>Start time slot</returns>
			internal static byte GetStartSlot(ModeType mode, byte totalNumberOfRovers, byte roverNumber) => Convert.ToByte(roverNumber * SlotsPerRover(totalNumberOfRovers, GetTotalNumberOfTimeSlots(mode, totalNumberOfRovers, roverNumber)));

			/// <summary>
			/// The integer division drops any remainder. For example, 10 slots over 3 rovers gives
			/// 3 each, leaving slot 9 unassigned.
			/// </summary>
			private static byte SlotsPerRover(byte totalNumberOfRovers, byte totalNumberOfTimeSlots) => Convert.ToByte(totalNumberOfTimeSlots / totalNumberOfRovers);

			#endregion
		}

		#endregion

		/// <summary>
		/// VIPS slots depend on the rover's position in Rovers and the given mode, while VPRS slots
		/// depend on output rate and FriendlyIdentifier. A rover missing from the list gives
		/// IndexOf -1, which wraps to 255 when cast to byte.
		/// </summary>
		internal static byte GetTotalNumberOfTimeSlots(SystemSettings settings, Rover rover, ModeType vipsMode) => settings.Variant == VariantType.Vprs
							? Vprs.GetTotalNumberOfTimeSlots(settings.OutputRateHz)
							: Vips.GetTotalNumberOfTimeSlots(vipsMode, (byte)settings.Rovers.Count, (byte)settings.Rovers.IndexOf(rover));

		internal static byte GetEndSlot(SystemSettings settings, Rover rover, ModeType vipsMode) => settings.Variant == VariantType.Vprs
							? Vprs.GetEndSlot((byte)settings.Rovers.Count, rover.FriendlyIdentifier, settings.OutputRateHz)
							: Vips.GetEndSlot(vipsMode, (byte)settings.Rovers.Count, (byte)settings.Rovers.IndexOf(rover));

		internal static byte GetStartSlot(SystemSettings settings, Rover rover, ModeType vipsMode) => settings.Variant == VariantType.Vprs
							? Vprs.GetStartSlot((byte)settings.Rovers.Count, rover.FriendlyIdentifier, settings.OutputRateHz)
							: Vips.GetStartSlot(vipsMode, (byte)settings.Rovers.Count, (byte)settings.Rovers.IndexOf(rover));
	}
}
