/*
 * Reads and edits hardware-capability calibration values stored in a SQL Server table through LINQ
 * to SQL, using an entity class generated at runtime so that the table name can depend on the file
 * name, extension and current family. Initialize emits that class once and binds each private
 * generic helper to it, and the public GetRow, SetRow and Indices members reach those helpers
 * through MethodInfo.Invoke. Rows are addressed by their string Index, normally CurrentValueRow. A
 * row written under an index the database lacks waits in m_pendingAdds until AddNewIndexes queues
 * it as an insert. Successful SetRow calls and NotifyAll raise ItemChanged with a
 * HwCapabilitiesRow snapshot, and the query helpers lock m_DatabaseConnection around their
 * database work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Reflection;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Data.Linq.Mapping;
using System.Diagnostics;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
	/// <summary>
	/// Fields used here but not declared in this class, such as m_Lock, m_DatabaseConnection,
	/// m_dataBase, CurrentValueRow, m_compiledGetValueQuery, m_Initialized and the other
	/// m_...GenericMethod slots, belong to BaseCalFile. Adding a column means editing the enum, the
	/// row class and its constructor, both indexer switches, every copy loop, BuildCalTableType and
	/// the IHwCapabilitiesCalTable interface together.
	/// </summary>
	public class HwCapabilitiesCalFile: BaseCalFile
	{
		/// <summary>
		/// Raised with the row that was written after each successful SetRow, and once per matching
		/// row by NotifyAll; ValidItemChangedHandler reports whether anyone is subscribed.
		/// </summary>
		public event ItemChangedEventHandler ItemChanged;
		/// <summary>
		/// Set by BuildCalTableType to the generated table name, then spliced into the DELETE and
		/// SELECT text in the Copy overloads and used as the bulk-copy destination, so it is only
		/// valid after Initialize has run.
		/// </summary>
		private string m_InternalTableName;
		/// <summary>
		/// Closed generic GetRow&lt;T&gt; for the emitted table type; null until Initialize, which
		/// every public caller runs first.
		/// </summary>
		private MethodInfo m_GetRowGenericMethod;
		/// <summary>
		/// Closed generic SetRow&lt;T&gt; for the emitted table type, invoked with (index, row,
		/// addRow) by both public SetRow overloads.
		/// </summary>
		private MethodInfo m_SetRowGenericMethod;
		/// <summary>
		/// Closed generic GetIndices&lt;T&gt;, used only by the Indices property.
		/// </summary>
		private MethodInfo m_GetIndicesGenericMethod;
		/// <summary>
		/// Rows written under an index that had no database row when SetRow ran, keyed by index
		/// with the default case-sensitive ordinal string comparison; GetRow&lt;T&gt; falls back to
		/// it, AddNewIndexes&lt;T&gt; drains it into inserts, and ClearPendingAdds empties it.
		/// </summary>
		private Dictionary<string, HwCapabilitiesRow> m_pendingAdds;
		
		/// <summary>
		/// Hidden from the debugger's variable views, which keeps them from evaluating the indexer;
		/// every evaluation runs a database query through GetRow and can throw.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public double this[HwCapabilitiesColumn col]
		{
			get 
			{
				// The whole row for CurrentValueRow is fetched on every read, so reading five
				// columns costs five queries; fetch a HwCapabilitiesRow once with GetRow when many
				// values are needed.
				HwCapabilitiesRow row = GetRow();
				// RowFound is false when neither the table nor m_pendingAdds holds
				// CurrentValueRow, or when a pending row was built with the parameterless
				// constructor; the exception message carries the index text.
				if (row.RowFound != true) throw new IndexOutOfRangeException("CurrentValueRow: " + CurrentValueRow + " not found");
				// Stays NaN only for an enum value that has no case, such as a cast from an
				// out-of-range number, since every declared HwCapabilitiesColumn member is handled
				// below.
				double value = double.NaN;
				switch (col)
				{
					case HwCapabilitiesColumn.MinFreq:
						value = row.MinFreq;
						break;
					case HwCapabilitiesColumn.MaxFreq:
						value = row.MaxFreq;
						break;
					case HwCapabilitiesColumn.RFPreamp:
						// Boolean columns are exposed as 1.0 for true and 0.0 for false so that
						// every column fits the indexer's double type.
						value = row.RFPreamp == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.UWPreamp:
						value = row.UWPreamp == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.MinMechAtten:
						value = row.MinMechAtten;
						break;
					case HwCapabilitiesColumn.MaxMechAtten:
						value = row.MaxMechAtten;
						break;
					case HwCapabilitiesColumn.MechAttenStep:
						value = row.MechAttenStep;
						break;
					case HwCapabilitiesColumn.MaxRFInputLevel:
						value = row.MaxRFInputLevel;
						break;
					case HwCapabilitiesColumn.MinExtRefFreq:
						value = row.MinExtRefFreq;
						break;
					case HwCapabilitiesColumn.MaxExtRefFreq:
						value = row.MaxExtRefFreq;
						break;
					case HwCapabilitiesColumn.EAtten:
						value = row.EAtten == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.EAttenMaxFreq:
						value = row.EAttenMaxFreq;
						break;
					case HwCapabilitiesColumn.MinEAtten:
						value = row.MinEAtten;
						break;
					case HwCapabilitiesColumn.MaxEAtten:
						value = row.MaxEAtten;
						break;
					case HwCapabilitiesColumn.EAttenStep:
						value = row.EAttenStep;
						break;
					case HwCapabilitiesColumn.MaxIFBW:
						value = row.MaxIFBW;
						break;
					case HwCapabilitiesColumn.MinIFBW:
						value = row.MinIFBW;
						break;
					case HwCapabilitiesColumn.RFPreampMaxFreq:
						value = row.RFPreampMaxFreq;
						break;
					case HwCapabilitiesColumn.UWPreampMaxFreq:
						value = row.UWPreampMaxFreq;
						break;
					case HwCapabilitiesColumn.BBIQHwEnabled:
						value = row.BBIQHwEnabled == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.MaxBBIQ1ChBW:
						value = row.MaxBBIQ1ChBW;
						break;
					case HwCapabilitiesColumn.MinBBIQ1ChBW:
						value = row.MinBBIQ1ChBW;
						break;
					case HwCapabilitiesColumn.LowBandSwitchBypass:
						value = row.LowBandSwitchBypass == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.InternalTGState:
						value = row.InternalTGState == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.InternalTGRFOn:
						value = row.InternalTGRFOn == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.MinInternalTGOutputLevel:
						value = row.MinInternalTGOutputLevel;
						break;
					case HwCapabilitiesColumn.MaxInternalTGOutputLevel:
						value = row.MaxInternalTGOutputLevel;
						break;
					case HwCapabilitiesColumn.MinInternalTGAtten:
						value = row.MinInternalTGAtten;
						break;
					case HwCapabilitiesColumn.MaxInternalTGAtten:
						value = row.MaxInternalTGAtten;
						break;
					case HwCapabilitiesColumn.MinInternalTGFreq:
						value = row.MinInternalTGFreq;
						break;
					case HwCapabilitiesColumn.MaxInternalTGFreq:
						value = row.MaxInternalTGFreq;
						break;
					case HwCapabilitiesColumn.MinInternalTGSweepTime:
						value = row.MinInternalTGSweepTime;
						break;
					case HwCapabilitiesColumn.MaxInternalTGSweepTime:
						value = row.MaxInternalTGSweepTime;
						break;
					case HwCapabilitiesColumn.MinInternalTGDACValue:
						value = row.MinInternalTGDACValue;
						break;
					case HwCapabilitiesColumn.MaxInternalTGDACValue:
						value = row.MaxInternalTGDACValue;
						break;
					case HwCapabilitiesColumn.MaxRFPreselFreq:
						value = row.MaxRFPreselFreq;
						break;
					case HwCapabilitiesColumn.TGCutOffPoint:
						value = row.TGCutOffPoint;
						break;
					case HwCapabilitiesColumn.LOOverSweptLimitFreq:
						value = row.LOOverSweptLimitFreq;
						break;
					case HwCapabilitiesColumn.RFPreampMinFreq:
						value = row.RFPreampMinFreq;
						break;
					case HwCapabilitiesColumn.RFPreampRFPreselMinFreq:
						value = row.RFPreampRFPreselMinFreq;
						break;

					// Boolean like the other flag columns, read back as 1 or 0.
					case HwCapabilitiesColumn.IsTuneAndListenSupported:
						value = row.IsTuneAndListenSupported == true ? 1 : 0;
						break;
					case HwCapabilitiesColumn.PxiTriggerSuppported:
						value = row.PxiTriggerSuppported == true ? 1 : 0;
						break;
				}
				// Integer columns such as MinInternalTGAtten come back widened to double without
				// loss.
				return value;
			}
			set 
			{
				// The setter does a read-modify-write: it loads the full row, changes one field
				// and writes every field back through SetRow, so a concurrent writer's change to
				// another column between the read and the write can be overwritten.
				HwCapabilitiesRow row = GetRow();
				// Fails before any change if the row is absent, so the setter never creates a row;
				// use SetRow(index, row, true) for that.
				if (row.RowFound != true) throw new IndexOutOfRangeException("CurrentValueRow: " + CurrentValueRow + " not found");
				switch (col)
				{
				    case HwCapabilitiesColumn.MinFreq:
						row.MinFreq = value;
						break;
					case HwCapabilitiesColumn.MaxFreq:
						row.MaxFreq = value;
						break;
					case HwCapabilitiesColumn.RFPreamp:
						// Any nonzero value becomes true, including negatives and NaN, because NaN
						// == 0 is false; for example 0.5 gives true, while both 0.0 and -0.0 give
						// false.
						row.RFPreamp = (value == 0 ? false : true );
						break;
					case HwCapabilitiesColumn.UWPreamp:
						row.UWPreamp = (value == 0 ? false : true );
						break;
					case HwCapabilitiesColumn.MinMechAtten:
						row.MinMechAtten = value;
						break;
					case HwCapabilitiesColumn.MaxMechAtten:
						row.MaxMechAtten = value;
						break;
					case HwCapabilitiesColumn.MechAttenStep:
						row.MechAttenStep = value;
						break;
					case HwCapabilitiesColumn.MaxRFInputLevel:
						row.MaxRFInputLevel = value;
						break;
					case HwCapabilitiesColumn.MinExtRefFreq:
						row.MinExtRefFreq = value;
						break;
					case HwCapabilitiesColumn.MaxExtRefFreq:
						row.MaxExtRefFreq = value;
						break;
					case HwCapabilitiesColumn.EAtten:
						row.EAtten = (value == 0 ? false : true );
						break;
					case HwCapabilitiesColumn.EAttenMaxFreq:
						row.EAttenMaxFreq = value;
						break;
					case HwCapabilitiesColumn.MinEAtten:
						row.MinEAtten = value;
						break;
					case HwCapabilitiesColumn.MaxEAtten:
						row.MaxEAtten = value;
						break;
					case HwCapabilitiesColumn.EAttenStep:
						row.EAttenStep = value;
						break;
					case HwCapabilitiesColumn.MaxIFBW:
						row.MaxIFBW = value;
						break;
					case HwCapabilitiesColumn.MinIFBW:
						row.MinIFBW = value;
						break;
					case HwCapabilitiesColumn.RFPreampMaxFreq:
						row.RFPreampMaxFreq = value;
						break;
					case HwCapabilitiesColumn.UWPreampMaxFreq:
						row.UWPreampMaxFreq = value;
						break;
					case HwCapabilitiesColumn.BBIQHwEnabled:
						row.BBIQHwEnabled = (value == 0 ? false : true );
						break;
					case HwCapabilitiesColumn.MaxBBIQ1ChBW:
						row.MaxBBIQ1ChBW = value;
						break;
					case HwCapabilitiesColumn.MinBBIQ1ChBW:
						row.MinBBIQ1ChBW = value;						
						break;
					case HwCapabilitiesColumn.LowBandSwitchBypass:
						row.LowBandSwitchBypass = (value == 0 ? false : true);
						break;
					case HwCapabilitiesColumn.InternalTGState:
						row.InternalTGState = (value == 0 ? false : true);
						break;
					case HwCapabilitiesColumn.InternalTGRFOn:
						row.InternalTGRFOn = (value == 0 ? false : true);
						break;
					case HwCapabilitiesColumn.MinInternalTGOutputLevel:
						row.MinInternalTGOutputLevel = value;
						break;
					case HwCapabilitiesColumn.MaxInternalTGOutputLevel:
						row.MaxInternalTGOutputLevel = value;
						break;
					case HwCapabilitiesColumn.MinInternalTGAtten:
						// The cast to int drops the fraction toward zero, so 3.9 is stored as 3
						// and -3.9 as -3.
						row.MinInternalTGAtten = (int)value;
						break;
					case HwCapabilitiesColumn.MaxInternalTGAtten:
						row.MaxInternalTGAtten = (int)value;
						break;
					case HwCapabilitiesColumn.MinInternalTGFreq:
						row.MinInternalTGFreq = value;
						break;
					case HwCapabilitiesColumn.MaxInternalTGFreq:
						row.MaxInternalTGFreq = value;
						break;
					case HwCapabilitiesColumn.MinInternalTGSweepTime:
						row.MinInternalTGSweepTime = value;
						break;
					case HwCapabilitiesColumn.MaxInternalTGSweepTime:
						row.MaxInternalTGSweepTime = value;
						break;
					case HwCapabilitiesColumn.MinInternalTGDACValue:
						// The same truncation applies here; 255.7 is stored as 255.
						row.MinInternalTGDACValue = (int)value;
						break;
					case HwCapabilitiesColumn.MaxInternalTGDACValue:
						row.MaxInternalTGDACValue = (int)value;
						break;
					case HwCapabilitiesColumn.MaxRFPreselFreq:
						row.MaxRFPreselFreq = value;
						break;
					case HwCapabilitiesColumn.TGCutOffPoint:
						row.TGCutOffPoint = value;
						break;
					case HwCapabilitiesColumn.LOOverSweptLimitFreq:
						row.LOOverSweptLimitFreq = value;
						break;
					case HwCapabilitiesColumn.RFPreampMinFreq:
						row.RFPreampMinFreq = value;
						break;
					case HwCapabilitiesColumn.RFPreampRFPreselMinFreq:
						row.RFPreampRFPreselMinFreq = value;
						break;

					case HwCapabilitiesColumn.IsTuneAndListenSupported:
						row.IsTuneAndListenSupported = (value == 0 ? false : true);
						break;
					case HwCapabilitiesColumn.PxiTriggerSuppported:
						row.PxiTriggerSuppported = (value == 0 ? false : true);
						break;
				}
				// SetRow(row) passes addRow false, so it only updates a database row or an
				// existing pending row; because GetRow just found one of those, false here means
				// the row vanished between the read and the write.
				if (SetRow(row) != true) throw new IndexOutOfRangeException("CurrentValueRow: " + CurrentValueRow + " not found");
			}
		}

		/// <summary>
		/// Detached snapshot of one calibration row; it holds no Index, so the index always travels
		/// beside it as a separate argument or dictionary key.
		/// </summary>
		public class HwCapabilitiesRow
		{
			/// <summary>
			/// Fixed by the constructor that built the instance and exposed read-only, so setting
			/// properties on a parameterless-built row never makes it count as found.
			/// </summary>
			private bool m_RowFound;

			public double MinFreq { get; set; }
			public double MaxFreq { get; set; }
			public bool RFPreamp { get; set; }
			public bool UWPreamp { get; set; }
			public double MinMechAtten { get; set; }
			public double MaxMechAtten { get; set; }
			public double MechAttenStep { get; set; }
			public double MaxRFInputLevel { get; set; }
			public double MinExtRefFreq { get; set; }
			public double MaxExtRefFreq { get; set; }
			public bool EAtten { get; set; }
			public double EAttenMaxFreq { get; set; }
			public double MinEAtten { get; set; }
			public double MaxEAtten { get; set; }
			public double EAttenStep { get; set; }
			public double MaxIFBW { get; set; }
			public double MinIFBW { get; set; }
			public double RFPreampMaxFreq { get; set; }
			public double UWPreampMaxFreq { get; set; }
			public bool BBIQHwEnabled { get; set; }
			public double MaxBBIQ1ChBW { get; set; }
			public double MinBBIQ1ChBW { get; set; }
			public bool LowBandSwitchBypass { get; set; }
			public bool InternalTGState { get; set; }
			public bool InternalTGRFOn { get; set; }
			public double MinInternalTGOutputLevel { get; set; }
			public double MaxInternalTGOutputLevel { get; set; }
			public int MinInternalTGAtten { get; set; }
			public int MaxInternalTGAtten { get; set; }
			public double MinInternalTGFreq { get; set; }
			public double MaxInternalTGFreq { get; set; }
			public double MinInternalTGSweepTime { get; set; }
			public double MaxInternalTGSweepTime { get; set; }
			public int MinInternalTGDACValue { get; set; }
			public int MaxInternalTGDACValue { get; set; }
			public double MaxRFPreselFreq { get; set; }
			public double TGCutOffPoint { get; set; }
			public double LOOverSweptLimitFreq { get; set; }
			public double RFPreampMinFreq { get; set; }
			public double RFPreampRFPreselMinFreq { get; set; }

			public bool IsTuneAndListenSupported { get; set; }
			public bool PxiTriggerSuppported { get; set; }
			/// <summary>
			/// True only for rows made with the full constructor, which GetRow&lt;T&gt; and
			/// NotifyAll use for database results; the indexer treats false as a missing row.
			/// </summary>
			public bool RowFound
			{
				get { return m_RowFound; }
			}
			/// <summary>
			/// Used by GetRow&lt;T&gt; as the not-found result when neither the table nor the
			/// pending rows contain the index.
			/// </summary>
			public HwCapabilitiesRow()
			{
				m_RowFound = false;
			}
			
			/// <summary>
			/// Parameter order matches the column order used by GetRow&lt;T&gt; and NotifyAll;
			/// because many parameters share the type double, swapping two arguments compiles
			/// silently, so keep all call sites in this order.
			/// </summary>
			public HwCapabilitiesRow(double inMinFreq, double inMaxFreq, bool inRFPreamp, bool inUWPreamp, 
			                         double inMinMechAtten, double inMaxMechAtten, double inMechAttenStep, double inMaxRFInputLevel, 
			                         double inMinExtRefFreq, double inMaxExtRefFreq, bool inEAtten, double inEAttenMaxFreq, 
			                         double inMinEAtten, double inMaxEAtten, double inEAttenStep, double inMaxIFBW, 
			                         double inMinIFBW, double inRFPreampMaxFreq, double inUWPreampMaxFreq, bool inBBIQHwEnabled, 
			                         double inMaxBBIQ1ChBW, double inMinBBIQ1ChBW, bool inLowBandSwitchBypass, bool inInternalTGState, 
			                         bool inInternalTGRFOn, double inMinInternalTGOutputLevel, double inMaxInternalTGOutputLevel, int inMinInternalTGAtten, 
			                         int inMaxInternalTGAtten, double inMinInternalTGFreq, double inMaxInternalTGFreq, double inMinInternalTGSweepTime, 
			                         double inMaxInternalTGSweepTime, int inMinInternalTGDACValue, int inMaxInternalTGDACValue, double inMaxRFPreselFreq, 
			                         double inTGCutOffPoint, double inLOOverSweptLimitFreq, double inRFPreampMinFreq, double inRFPreampRFPreselMinFreq,
			                         bool inIsTuneAndListenSupported, bool inPxiTriggerSuppported)
			{
				// Marks the row as found, which the indexer requires before reading or writing.
				m_RowFound = true;
				MinFreq = inMinFreq;
				MaxFreq = inMaxFreq;
				RFPreamp = inRFPreamp;
				UWPreamp = inUWPreamp;
				MinMechAtten = inMinMechAtten;
				MaxMechAtten = inMaxMechAtten;
				MechAttenStep = inMechAttenStep;
				MaxRFInputLevel = inMaxRFInputLevel;
				MinExtRefFreq = inMinExtRefFreq;
				MaxExtRefFreq = inMaxExtRefFreq;
				EAtten = inEAtten;
				EAttenMaxFreq = inEAttenMaxFreq;
				MinEAtten = inMinEAtten;
				MaxEAtten = inMaxEAtten;
				EAttenStep = inEAttenStep;
				MaxIFBW = inMaxIFBW;
				MinIFBW = inMinIFBW;
				RFPreampMaxFreq = inRFPreampMaxFreq;
				UWPreampMaxFreq = inUWPreampMaxFreq;
				BBIQHwEnabled = inBBIQHwEnabled;
				MaxBBIQ1ChBW = inMaxBBIQ1ChBW;
				MinBBIQ1ChBW = inMinBBIQ1ChBW;
				LowBandSwitchBypass = inLowBandSwitchBypass;
				InternalTGState = inInternalTGState;
				InternalTGRFOn = inInternalTGRFOn;
				MinInternalTGOutputLevel = inMinInternalTGOutputLevel;
				MaxInternalTGOutputLevel = inMaxInternalTGOutputLevel;
				MinInternalTGAtten = inMinInternalTGAtten;
				MaxInternalTGAtten = inMaxInternalTGAtten;
				MinInternalTGFreq = inMinInternalTGFreq;
				MaxInternalTGFreq = inMaxInternalTGFreq;
				MinInternalTGSweepTime = inMinInternalTGSweepTime;
				MaxInternalTGSweepTime = inMaxInternalTGSweepTime;
				MinInternalTGDACValue = inMinInternalTGDACValue;
				MaxInternalTGDACValue = inMaxInternalTGDACValue;
				MaxRFPreselFreq = inMaxRFPreselFreq;
				TGCutOffPoint = inTGCutOffPoint;
				LOOverSweptLimitFreq = inLOOverSweptLimitFreq;
				RFPreampMinFreq = inRFPreampMinFreq;
				RFPreampRFPreselMinFreq = inRFPreampRFPreselMinFreq;
				IsTuneAndListenSupported = inIsTuneAndListenSupported;
				PxiTriggerSuppported = inPxiTriggerSuppported;
			}
		}

		/// <summary>
		/// Selects a column for the indexer; only the member names are used here, so reordering
		/// does not change which field a member reads or writes.
		/// </summary>
		public enum HwCapabilitiesColumn
		{
			MinFreq,
			MaxFreq,
			RFPreamp,
			UWPreamp,
			MinMechAtten,
			MaxMechAtten,
			MechAttenStep,
			MaxRFInputLevel,
			MinExtRefFreq,
			MaxExtRefFreq,
			EAtten,
			EAttenMaxFreq,
			MinEAtten,
			MaxEAtten,
			EAttenStep,
			MaxIFBW,
			MinIFBW,
			RFPreampMaxFreq,
			UWPreampMaxFreq,
			BBIQHwEnabled,
			MaxBBIQ1ChBW,
			MinBBIQ1ChBW,
			LowBandSwitchBypass,
			InternalTGState,
			InternalTGRFOn,
			MinInternalTGOutputLevel,
			MaxInternalTGOutputLevel,
			MinInternalTGAtten,
			MaxInternalTGAtten,
			MinInternalTGFreq,
			MaxInternalTGFreq,
			MinInternalTGSweepTime,
			MaxInternalTGSweepTime,
			MinInternalTGDACValue,
			MaxInternalTGDACValue,
			MaxRFPreselFreq,
			TGCutOffPoint,
			LOOverSweptLimitFreq,

			RFPreampMinFreq,
			RFPreampRFPreselMinFreq,

			IsTuneAndListenSupported,
			PxiTriggerSuppported
		}		

		/// <summary>
		/// Handler signature for ItemChanged; the event args wrap the HwCapabilitiesRow that was
		/// written or read.
		/// </summary>
		public delegate void ItemChangedEventHandler(object sender, HwCapabilitiesChangedEventArgs e);

		/// <summary>
		/// Does no database work; the DataContext, the emitted table type and the bound generic
		/// methods are created lazily by Initialize on first use.
		/// </summary>
		public HwCapabilitiesCalFile()
		{
			m_pendingAdds = new Dictionary<string, HwCapabilitiesRow>();
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public List<String> Indices
		{
			// Returns null, rather than throwing, when no database connection is set, and skips
			// Initialize in that case.
			get
			{
				lock (m_Lock)
				{
					if (m_DatabaseConnection != null)
					{
						Initialize();
						// GetIndices filters on CurrentValueRow, so the list holds CurrentValueRow
						// once per matching database row and is empty when there is none; pending
						// rows are not counted.
						return (List<String>)m_GetIndicesGenericMethod.Invoke(this, new object[] { });
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Reads the row for CurrentValueRow under m_Lock; T is only known at runtime, so the call
		/// goes through the MethodInfo bound in Initialize, and exceptions from inside arrive
		/// wrapped in TargetInvocationException.
		/// </summary>
		public HwCapabilitiesRow GetRow()
		{
			lock (m_Lock)
			{
				Initialize();
				return (HwCapabilitiesRow)m_GetRowGenericMethod.Invoke(this, new object[] { CurrentValueRow });
			}
		}

		/// <summary>
		/// Writes back the row for CurrentValueRow without permission to add, returning false if
		/// neither the table nor the pending rows contain that index.
		/// </summary>
		public bool SetRow(HwCapabilitiesRow row)
		{
			lock (m_Lock)
			{
				Initialize();
				return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { CurrentValueRow, row, false });
			}
		}
		
		/// <summary>
		/// With addRow true an unknown index is parked in m_pendingAdds and true is returned; an
		/// index already present in the table or in the pending rows is updated whatever addRow
		/// says.
		/// </summary>
		public bool SetRow(string index, HwCapabilitiesRow row, bool addRow)
		{
			lock (m_Lock)
			{
				Initialize();
				return (bool)m_SetRowGenericMethod.Invoke(this, new object[] { index, row, addRow });
			}
		}
		
		/// <summary>
		/// Builds and caches a compiled query equivalent to (db, selectIndex) =&gt;
		/// db.GetTable&lt;T&gt;().Where(calFile =&gt; calFile.Index.Equals(selectIndex)); it is
		/// written as an expression tree because T is only the emitted runtime type, and the
		/// interface constraint lets the tree reach Index.
		/// </summary>
		private Func<DataContext, String, IQueryable<T>> GetCompiledQuery<T>() where T : class, IHwCapabilitiesCalTable
		{
			// The cache is one field for the whole instance with no record of T, which holds here
			// because Initialize binds a single table type; Copy(SqlConnection) sets it back to
			// null so that the next call rebuilds it.
			if (m_compiledGetValueQuery == null)
			{
				var db = Expression.Parameter(typeof(DataContext), "db");
				var selectIndex = Expression.Parameter(typeof(System.String), "selectIndex");
				// Queryable has two Where overloads, one taking Expression<Func<T,bool>> and one
				// taking Expression<Func<T,int,bool>>; comparing the exact parameter types keeps
				// only the first, and Single throws if the framework ever offers zero or several
				// matches.
				MethodInfo whereMethod = typeof(Queryable)
					.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
					.Single(m => (m.Name == "Where") && m.IsGenericMethodDefinition &&
						m.IsStatic == true &&
						(m.GetGenericArguments().Length == 1) &&
						(m.GetParameters().Length == 2) &&
						(m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0])) &&
						m.GetParameters().Select(p => p.ParameterType)
							.SequenceEqual(new Type[] {
							typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]),
							typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))})).MakeGenericMethod(typeof(T));
				Expression[] whereMethodArguments = new Expression[2];
				// Picks the parameterless generic DataContext.GetTable<T>() rather than the
				// GetTable(Type) overload, then closes it over T so that the tree starts from the
				// Table<T> of the passed-in context.
				whereMethodArguments[0] = Expression.Call(db, typeof(DataContext).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
					.Single(m => m.Name == "GetTable" && m.IsGenericMethodDefinition && m.IsStatic == false &&
					(m.GetGenericArguments().Length == 1) &&
			        (m.GetParameters().Length == 0) &&
			        (m.ReturnType == typeof(System.Data.Linq.Table<>).MakeGenericType(m.GetGenericArguments()[0]))
					&& m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[] { }))
						.MakeGenericMethod(typeof(T)));
				// Lambda parameter standing for one table entity in the Where predicate.
				var calFile = Expression.Parameter(typeof(T), "calFile");
				// Index is read through the interface's get_Index accessor and compared with
				// String.Equals(string); Quote keeps the lambda as an expression tree, which is
				// the form Queryable.Where expects so that LINQ to SQL can translate it into a SQL
				// WHERE clause.
				whereMethodArguments[1] = Expression.Quote(
					Expression.Lambda<Func<T, bool>>(
	                    Expression.Call(
							Expression.Property(calFile, typeof(IHwCapabilitiesCalTable).GetMethod("get_Index", new Type[] { })),
							typeof(String).GetMethod("Equals", new Type[] { typeof(string) }), selectIndex), calFile));
				// Queryable.Where is static, so the call has no instance expression; its two
				// arguments are the table and the quoted predicate.
				var whereCall = Expression.Call(null, whereMethod, whereMethodArguments);
				// The outer lambda takes the DataContext and the index string, so one compiled
				// delegate serves any context and any index.
				Expression<Func<DataContext, String, IQueryable<T>>> getValueQuery = Expression.Lambda<Func<DataContext, String, IQueryable<T>>>(whereCall, db, selectIndex);
				
				// CompiledQuery.Compile translates the tree once, so later lookups reuse the same
				// translation instead of translating on every call.
				m_compiledGetValueQuery = CompiledQuery.Compile(getValueQuery);
			}
			return (Func<DataContext, String, IQueryable<T>>)m_compiledGetValueQuery;
		}
		
		/// <summary>
		/// Returns a found row built from the first database match for index, otherwise the pending
		/// row stored under that index, otherwise a not-found row; a database row wins over a
		/// pending row with the same index.
		/// </summary>
		private HwCapabilitiesRow GetRow<T>(String index) where T : class, IHwCapabilitiesCalTable
		{
			var row = new HwCapabilitiesRow();
			lock (m_DatabaseConnection) 
			{
				// The query is deferred and only runs when the foreach enumerates it, which keeps
				// the database round trip inside the m_DatabaseConnection lock.
				var theResult = GetCompiledQuery<T>().Invoke(m_dataBase, index);
				foreach (var result in theResult)
				{
					row = new HwCapabilitiesRow(
						result.MinFreq, result.MaxFreq, result.RFPreamp, result.UWPreamp, 
						result.MinMechAtten, result.MaxMechAtten, result.MechAttenStep, result.MaxRFInputLevel, 
						result.MinExtRefFreq, result.MaxExtRefFreq, result.EAtten, result.EAttenMaxFreq, 
						result.MinEAtten, result.MaxEAtten, result.EAttenStep, result.MaxIFBW, 
						result.MinIFBW, result.RFPreampMaxFreq, result.UWPreampMaxFreq, result.BBIQHwEnabled, 
						result.MaxBBIQ1ChBW, result.MinBBIQ1ChBW, result.LowBandSwitchBypass, result.InternalTGState, 
						result.InternalTGRFOn, result.MinInternalTGOutputLevel, result.MaxInternalTGOutputLevel, result.MinInternalTGAtten, 
						result.MaxInternalTGAtten, result.MinInternalTGFreq, result.MaxInternalTGFreq, result.MinInternalTGSweepTime, 
						result.MaxInternalTGSweepTime, result.MinInternalTGDACValue, result.MaxInternalTGDACValue, result.MaxRFPreselFreq, 
						result.TGCutOffPoint, result.LOOverSweptLimitFreq, result.RFPreampMinFreq, result.RFPreampRFPreselMinFreq,
						result.IsTuneAndListenSupported, result.PxiTriggerSuppported);
						break; // force single row
				}
			}
			// The pending dictionary is consulted outside the connection lock and relies on the
			// callers' m_Lock for exclusive access.
			if (!row.RowFound)
			{
				if (m_pendingAdds.ContainsKey(index))
				{
					// Returns the very object stored in m_pendingAdds, not a copy, so a caller
					// that changes its properties changes the pending row before any SetRow call.
					row = m_pendingAdds[index];
				}
			}
			return row;
		}

		/// <summary>
		/// Copies every field of row onto the first entity whose Index matches, or stores row in
		/// m_pendingAdds, then raises ItemChanged; the entity change stays in m_dataBase's change
		/// tracking until the context's changes are submitted.
		/// </summary>
		private bool SetRow<T>(String index, HwCapabilitiesRow row, bool addRow) where T : class, IHwCapabilitiesCalTable, new()
		{
			bool rowFound = false;
			lock (m_DatabaseConnection) 
			{
				// Queries through the same compiled query as GetRow<T>, so the returned entity is
				// tracked by m_dataBase and plain property assignments on it are enough to record
				// the update.
				var theResult = GetCompiledQuery<T>().Invoke(m_dataBase, index);
				foreach (var result in theResult)
				{
					// Index is not copied, so an update never moves a row to another index; only
					// the value fields change.
					result.MinFreq = row.MinFreq;
					result.MaxFreq = row.MaxFreq;
					result.RFPreamp = row.RFPreamp;
					result.UWPreamp = row.UWPreamp;
					result.MinMechAtten = row.MinMechAtten;
					result.MaxMechAtten = row.MaxMechAtten;
					result.MechAttenStep = row.MechAttenStep;
					result.MaxRFInputLevel = row.MaxRFInputLevel;
					result.MinExtRefFreq = row.MinExtRefFreq;
					result.MaxExtRefFreq = row.MaxExtRefFreq;
					result.EAtten = row.EAtten;
					result.EAttenMaxFreq = row.EAttenMaxFreq;
					result.MinEAtten = row.MinEAtten;
					result.MaxEAtten = row.MaxEAtten;
					result.EAttenStep = row.EAttenStep;
					result.MaxIFBW = row.MaxIFBW;
					result.MinIFBW = row.MinIFBW;
					result.RFPreampMaxFreq = row.RFPreampMaxFreq;
					result.UWPreampMaxFreq = row.UWPreampMaxFreq;
					result.BBIQHwEnabled = row.BBIQHwEnabled;
					result.MaxBBIQ1ChBW = row.MaxBBIQ1ChBW;
					result.MinBBIQ1ChBW = row.MinBBIQ1ChBW;
					result.LowBandSwitchBypass = row.LowBandSwitchBypass;
					result.InternalTGState = row.InternalTGState;
					result.InternalTGRFOn = row.InternalTGRFOn;
					result.MinInternalTGOutputLevel = row.MinInternalTGOutputLevel;
					result.MaxInternalTGOutputLevel = row.MaxInternalTGOutputLevel;
					result.MinInternalTGAtten = row.MinInternalTGAtten;
					result.MaxInternalTGAtten = row.MaxInternalTGAtten;
					result.MinInternalTGFreq = row.MinInternalTGFreq;
					result.MaxInternalTGFreq = row.MaxInternalTGFreq;
					result.MinInternalTGSweepTime = row.MinInternalTGSweepTime;
					result.MaxInternalTGSweepTime = row.MaxInternalTGSweepTime;
					result.MinInternalTGDACValue = row.MinInternalTGDACValue;
					result.MaxInternalTGDACValue = row.MaxInternalTGDACValue;
					result.MaxRFPreselFreq = row.MaxRFPreselFreq;
					result.TGCutOffPoint = row.TGCutOffPoint;
					result.LOOverSweptLimitFreq = row.LOOverSweptLimitFreq;
					result.RFPreampMinFreq = row.RFPreampMinFreq;
					result.RFPreampRFPreselMinFreq = row.RFPreampRFPreselMinFreq;
					result.IsTuneAndListenSupported = row.IsTuneAndListenSupported;
					result.PxiTriggerSuppported = row.PxiTriggerSuppported;
					rowFound = true;
					break; // force single row
				}
			}
			// The event fires after the connection lock is released, but callers still hold
			// m_Lock, so handlers run inside that lock.
			if (rowFound)
			{
				SendItemChanged(row);
				return true;
			}
			else
			{
				// An index that is already pending is replaced even when addRow is false; Remove
				// followed by Add leaves the dictionary with the new row object under the same
				// key.
				if (m_pendingAdds.ContainsKey(index))
				{
					m_pendingAdds.Remove(index);
					m_pendingAdds.Add(index, row);
					SendItemChanged(row);
					return true;
				}
				else if (addRow)
				{
					// Parks the row for AddNewIndexes; calling GetRow for this index afterwards
					// returns this same object through the fallback in GetRow<T>.
					m_pendingAdds.Add(index, row);
					SendItemChanged(row);
					return true;
				}
				// Index in neither the table nor the pending rows and adding not allowed; no event
				// is raised.
				return false;
			}
		}
		
		/// <summary>
		/// Turns each pending row into a new entity of the emitted type and queues it with
		/// InsertOnSubmit; nothing reaches the database until the context's changes are submitted,
		/// but the pending dictionary is emptied at once.
		/// </summary>
		private void AddNewIndexes<T>() where T : class, IHwCapabilitiesCalTable, new()
		{
			lock (m_DatabaseConnection)
			{
				// Table<T> of the current context; a context replaced before the submit would drop
				// these queued inserts with it.
				var theTable = m_dataBase.GetTable<T>();
				foreach (var row in m_pendingAdds)
				{
					// new T() is allowed by the new() constraint; the emitted type has a public
					// default constructor because BuildCalTableType defines no other.
					var item = new T();
					// The dictionary key becomes the primary-key Index column, so each key yields
					// at most one inserted row.
					item.Index = row.Key;
					item.MinFreq = row.Value.MinFreq;
					item.MaxFreq = row.Value.MaxFreq;
					item.RFPreamp = row.Value.RFPreamp;
					item.UWPreamp = row.Value.UWPreamp;
					item.MinMechAtten = row.Value.MinMechAtten;
					item.MaxMechAtten = row.Value.MaxMechAtten;
					item.MechAttenStep = row.Value.MechAttenStep;
					item.MaxRFInputLevel = row.Value.MaxRFInputLevel;
					item.MinExtRefFreq = row.Value.MinExtRefFreq;
					item.MaxExtRefFreq = row.Value.MaxExtRefFreq;
					item.EAtten = row.Value.EAtten;
					item.EAttenMaxFreq = row.Value.EAttenMaxFreq;
					item.MinEAtten = row.Value.MinEAtten;
					item.MaxEAtten = row.Value.MaxEAtten;
					item.EAttenStep = row.Value.EAttenStep;
					item.MaxIFBW = row.Value.MaxIFBW;
					item.MinIFBW = row.Value.MinIFBW;
					item.RFPreampMaxFreq = row.Value.RFPreampMaxFreq;
					item.UWPreampMaxFreq = row.Value.UWPreampMaxFreq;
					item.BBIQHwEnabled = row.Value.BBIQHwEnabled;
					item.MaxBBIQ1ChBW = row.Value.MaxBBIQ1ChBW;
					item.MinBBIQ1ChBW = row.Value.MinBBIQ1ChBW;
					item.LowBandSwitchBypass = row.Value.LowBandSwitchBypass;
					item.InternalTGState = row.Value.InternalTGState;
					item.InternalTGRFOn = row.Value.InternalTGRFOn;
					item.MinInternalTGOutputLevel = row.Value.MinInternalTGOutputLevel;
					item.MaxInternalTGOutputLevel = row.Value.MaxInternalTGOutputLevel;
					item.MinInternalTGAtten = row.Value.MinInternalTGAtten;
					item.MaxInternalTGAtten = row.Value.MaxInternalTGAtten;
					item.MinInternalTGFreq = row.Value.MinInternalTGFreq;
					item.MaxInternalTGFreq = row.Value.MaxInternalTGFreq;
					item.MinInternalTGSweepTime = row.Value.MinInternalTGSweepTime;
					item.MaxInternalTGSweepTime = row.Value.MaxInternalTGSweepTime;
					item.MinInternalTGDACValue = row.Value.MinInternalTGDACValue;
					item.MaxInternalTGDACValue = row.Value.MaxInternalTGDACValue;
					item.MaxRFPreselFreq = row.Value.MaxRFPreselFreq;
					item.TGCutOffPoint = row.Value.TGCutOffPoint; 
					item.LOOverSweptLimitFreq = row.Value.LOOverSweptLimitFreq;
					item.RFPreampMinFreq = row.Value.RFPreampMinFreq;
					item.RFPreampRFPreselMinFreq = row.Value.RFPreampRFPreselMinFreq;
					item.IsTuneAndListenSupported = row.Value.IsTuneAndListenSupported;
					item.PxiTriggerSuppported = row.Value.PxiTriggerSuppported;
					// Queued for insertion only; the row stays invisible to the compiled query
					// until the changes are submitted.
					theTable.InsertOnSubmit(item);
				}
				// Cleared after the loop finishes, so GetRow<T> stops finding these rows in the
				// pending fallback and sees them only once they are submitted.
				m_pendingAdds.Clear();
			}
		}

		/// <summary>
		/// Queues the deletion of every row; Blank submits it.
		/// </summary>
		private void Blank<T>() where T : class, IHwCapabilitiesCalTable, new()
		{
			lock (m_DatabaseConnection)
			{
				var calFile = m_dataBase.GetTable<T>();
				// ToList loads every entity so each can be handed to DeleteAllOnSubmit; the rows
				// are only marked for deletion in m_dataBase here, and stay in the table until its
				// changes are submitted.
				calFile.DeleteAllOnSubmit((from __calfile in calFile select __calfile).ToList());
			}
		}

		/// <summary>
		/// Replaces this table's contents with those of the table of the same name on fromDb: it
		/// deletes and submits locally first, then bulk-copies the source rows, and finally swaps
		/// in a fresh DataContext.
		/// </summary>
		private void Copy<T>(SqlConnection fromDb) where T : class, IHwCapabilitiesCalTable
		{
			lock (m_DatabaseConnection)
			{
				// Locks are taken in the order local connection then source connection; any other
				// code that locks both should use the same order so that the two threads cannot
				// each hold one lock and wait forever.
				lock (fromDb)
				{
					var calFile = m_dataBase.GetTable<T>();
					var theResult = (from __calfile in calFile select __calfile).ToList();
					calFile.DeleteAllOnSubmit(theResult);
					// The delete is submitted before the bulk copy so that copied rows cannot
					// collide with existing primary-key Index values.
					SafeSubmit();
					// Reads every column of the same-named table on the source connection and
					// streams it through the reader into SqlBulkCopy.
					SqlCommand cmd = new SqlCommand("SELECT * FROM " + m_InternalTableName, fromDb);
					SqlDataReader dr = cmd.ExecuteReader();
					// The copy runs on the local connection inside m_CopyTransaction, so it
					// commits or rolls back with whatever else that transaction covers.
					using (SqlBulkCopy bc = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.Default, m_CopyTransaction))
					{
						try
						{
							bc.DestinationTableName = m_InternalTableName;
						    // With no column mappings SqlBulkCopy maps source to destination
						    // columns by position, so both tables must list their columns in the
						    // same order and types.
						    bc.WriteToServer(dr);
						}
						catch (Exception ex)
						{
							// The rethrown exception carries only the original message text and a
							// prefix, not the original exception object.
							throw new Exception("Error in Copy" + Environment.NewLine + ex.Message);
						}
						finally
						{
							// Closes the reader on success and failure alike so that the source
							// connection is freed for later commands.
							dr.Close(); // close reader
						}
					}
					
					// The old context may still cache entities for rows that were deleted and
					// reinserted outside it; a fresh context reads current data from the database
					// instead.
					m_dataBase = new DataContext(m_DatabaseConnection);
					// Dropped so the next GetCompiledQuery call builds a new compiled query.
					m_compiledGetValueQuery = null;
				}
			}
		}

		/// <summary>
		/// Makes the table hold exactly the given rows: the DELETE runs on the server at once, then
		/// one insert per dictionary entry is submitted, so an empty dictionary leaves the table
		/// empty.
		/// </summary>
		private void Copy<T>(Dictionary<String, HwCapabilitiesRow> row) where T : class, IHwCapabilitiesCalTable, new()
		{
			lock (m_DatabaseConnection) 
			{
				var sql = "DELETE FROM " + m_InternalTableName;
				// ExecuteCommand sends the DELETE immediately and bypasses change tracking, so the
				// current context could still cache deleted entities; this is why it is replaced
				// on the next line.
				m_dataBase.ExecuteCommand(sql);
				m_dataBase = new DataContext(m_DatabaseConnection);
				var calFile = m_dataBase.GetTable<T>();
				foreach (var val in row)
				{
					var item = new T();
					// Dictionary keys become primary-key Index values, so keys that differ only in
					// case may clash if the database comparison ignores case.
					item.Index = val.Key;
					item.MinFreq = val.Value.MinFreq; 
					item.MaxFreq = val.Value.MaxFreq;
					item.RFPreamp = val.Value.RFPreamp;
					item.UWPreamp = val.Value.UWPreamp;
					item.MinMechAtten = val.Value.MinMechAtten;
					item.MaxMechAtten = val.Value.MaxMechAtten;
					item.MechAttenStep = val.Value.MechAttenStep;
					item.MaxRFInputLevel = val.Value.MaxRFInputLevel;
					item.MinExtRefFreq = val.Value.MinExtRefFreq;
					item.MaxExtRefFreq = val.Value.MaxExtRefFreq;
					item.EAtten = val.Value.EAtten;
					item.EAttenMaxFreq = val.Value.EAttenMaxFreq;
					item.MinEAtten = val.Value.MinEAtten;
					item.MaxEAtten = val.Value.MaxEAtten;
					item.EAttenStep = val.Value.EAttenStep;
					item.MaxIFBW = val.Value.MaxIFBW;
					item.MinIFBW = val.Value.MinIFBW;
					item.RFPreampMaxFreq = val.Value.RFPreampMaxFreq;
					item.UWPreampMaxFreq = val.Value.UWPreampMaxFreq;
					item.BBIQHwEnabled = val.Value.BBIQHwEnabled;
					item.MaxBBIQ1ChBW = val.Value.MaxBBIQ1ChBW;
					item.MinBBIQ1ChBW = val.Value.MinBBIQ1ChBW;
					item.LowBandSwitchBypass = val.Value.LowBandSwitchBypass;
					item.InternalTGState = val.Value.InternalTGState;
					item.InternalTGRFOn = val.Value.InternalTGRFOn;
					item.MinInternalTGOutputLevel = val.Value.MinInternalTGOutputLevel;
					item.MaxInternalTGOutputLevel = val.Value.MaxInternalTGOutputLevel;
					item.MinInternalTGAtten = val.Value.MinInternalTGAtten;
					item.MaxInternalTGAtten = val.Value.MaxInternalTGAtten;
					item.MinInternalTGFreq = val.Value.MinInternalTGFreq;
					item.MaxInternalTGFreq = val.Value.MaxInternalTGFreq;
					item.MinInternalTGSweepTime = val.Value.MinInternalTGSweepTime;
					item.MaxInternalTGSweepTime = val.Value.MaxInternalTGSweepTime;
					item.MinInternalTGDACValue = val.Value.MinInternalTGDACValue;
					item.MaxInternalTGDACValue = val.Value.MaxInternalTGDACValue;
					item.MaxRFPreselFreq = val.Value.MaxRFPreselFreq;
					item.TGCutOffPoint = val.Value.TGCutOffPoint; 
					item.LOOverSweptLimitFreq = val.Value.LOOverSweptLimitFreq;
					item.RFPreampMinFreq = val.Value.RFPreampMinFreq;
					item.RFPreampRFPreselMinFreq = val.Value.RFPreampRFPreselMinFreq;
					item.IsTuneAndListenSupported = val.Value.IsTuneAndListenSupported;
					item.PxiTriggerSuppported = val.Value.PxiTriggerSuppported;
					calFile.InsertOnSubmit(item);
				}
				// Submits all queued inserts together with any other pending changes held by the
				// new context.
				SafeSubmit();
			}
		}
		
		/// <summary>
		/// Raises ItemChanged once for each database row whose Index equals CurrentValueRow, or not
		/// at all when there is none; pending rows are not announced.
		/// </summary>
		private void NotifyAll<T>() where T : class, IHwCapabilitiesCalTable, new()
		{
			// Runs Initialize without taking m_Lock itself, unlike the public GetRow and SetRow.
			Initialize();
			List<T> theResult;
			lock (m_DatabaseConnection) 
			{
				// ToList runs the query while the connection lock is held, so the events below
				// fire without that lock and handlers may query the database again.
				theResult = GetCompiledQuery<T>().Invoke(m_dataBase, CurrentValueRow).ToList();
			}
			foreach (var result in theResult)
			{
				// Built with the full constructor, so handlers receive rows whose RowFound is
				// true.
				var row = new HwCapabilitiesRow(
						result.MinFreq, result.MaxFreq, result.RFPreamp, result.UWPreamp, 
						result.MinMechAtten, result.MaxMechAtten, result.MechAttenStep, result.MaxRFInputLevel, 
						result.MinExtRefFreq, result.MaxExtRefFreq, result.EAtten, result.EAttenMaxFreq, 
						result.MinEAtten, result.MaxEAtten, result.EAttenStep, result.MaxIFBW, 
						result.MinIFBW, result.RFPreampMaxFreq, result.UWPreampMaxFreq, result.BBIQHwEnabled, 
						result.MaxBBIQ1ChBW, result.MinBBIQ1ChBW, result.LowBandSwitchBypass, result.InternalTGState, 
						result.InternalTGRFOn, result.MinInternalTGOutputLevel, result.MaxInternalTGOutputLevel, result.MinInternalTGAtten, 
						result.MaxInternalTGAtten, result.MinInternalTGFreq, result.MaxInternalTGFreq, result.MinInternalTGSweepTime, 
						result.MaxInternalTGSweepTime, result.MinInternalTGDACValue, result.MaxInternalTGDACValue, result.MaxRFPreselFreq, 
						result.TGCutOffPoint, result.LOOverSweptLimitFreq, result.RFPreampMinFreq, result.RFPreampRFPreselMinFreq,
						result.IsTuneAndListenSupported, result.PxiTriggerSuppported);
				SendItemChanged(row);
			}
		}

		/// <summary>
		/// Returns the Index of each row matching CurrentValueRow, not every index in the table;
		/// for a table holding "A" and "B" with CurrentValueRow "A" the result is ["A"].
		/// </summary>
		private List<String> GetIndices<T>() where T : class, IHwCapabilitiesCalTable
		{
			// Getting the Table<T> does not touch the database; only the ToList below does, and
			// that runs inside the connection lock.
			var calFile = m_dataBase.GetTable<T>();
			List<String> theResult;
			lock (m_DatabaseConnection) 
			{
				theResult = (from __calfile in calFile
				             where __calfile.Index.Equals(CurrentValueRow)
							select __calfile.Index).ToList();				
			}
			return theResult;
		}

		/// <summary>
		/// Exposes the Table&lt;T&gt; of the emitted type as object, since callers cannot name T at
		/// compile time.
		/// </summary>
		private object GetInternalTable<T>() where T : class, IHwCapabilitiesCalTable
		{
			return m_dataBase.GetTable<T>();
		}
	
		/// <summary>
		/// Does nothing when there are no subscribers, so SetRow and NotifyAll work without any
		/// handler attached.
		/// </summary>
		private void SendItemChanged(HwCapabilitiesRow row)
		{
			if (ItemChanged != null)
			{
				ItemChanged(this, new HwCapabilitiesChangedEventArgs(row));
			}
		}
		
		/// <summary>
		/// Runs its body once per instance, until m_Initialized is set at the end; if any step
		/// throws, the next call starts again from the beginning and emits another table type.
		/// </summary>
		protected override void Initialize()
		{
			if (!m_Initialized)
			{
				// A new DataContext over the shared connection; after this the Copy methods are
				// the only code here that replaces it.
				m_dataBase = new DataContext(m_DatabaseConnection);
				var extension = m_FileName + m_FileNameExtension;
				// The family suffix is appended only when the current family appears in
				// m_FamilyList; for example file name "A", extension "B" and family "F" give the
				// table name "AB_F", otherwise "AB".
				if ((m_FamilyList != null) && (m_CurrentFamily != null) && (m_FamilyList.Contains(m_CurrentFamily)))
				{
					extension = m_FileName + m_FileNameExtension + "_" + m_CurrentFamily;
				}
				// CurrentValueRow falls back to DefaultValueRow, or to "Default" when that is null
				// or empty, so later queries always have a non-null index.
				if (CurrentValueRow == null)
				{
					if (DefaultValueRow == null || DefaultValueRow.Equals(""))
					   CurrentValueRow = "Default";
					else 
					   CurrentValueRow = DefaultValueRow;
				}
				// Emits the entity type whose TableAttribute names the chosen table; every generic
				// helper below is closed over this type.
				m_GenCalTableType = BuildCalTableType(extension);
				// NonPublic alone excludes the public GetRow() overload, so the lookup finds only
				// the private generic GetRow<T>; the SetRow lookup below relies on the same rule.
				var GetRowMethod = typeof(HwCapabilitiesCalFile).GetMethod("GetRow", BindingFlags.Instance | BindingFlags.NonPublic);
				m_GetRowGenericMethod = GetRowMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var SetRowMethod = typeof(HwCapabilitiesCalFile).GetMethod("SetRow", BindingFlags.Instance | BindingFlags.NonPublic);
				m_SetRowGenericMethod = SetRowMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var AddNewIndexesMethod = typeof(HwCapabilitiesCalFile).GetMethod("AddNewIndexes", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				m_AddNewIndexesGenericMethod = AddNewIndexesMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				// Copy has two overloads; passing the SqlConnection parameter type selects
				// Copy<T>(SqlConnection), and the dictionary overload is not bound here.
				var CopyMethod = typeof(HwCapabilitiesCalFile).GetMethod("Copy", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public,
				                                                  Type.DefaultBinder, new Type[] { typeof(SqlConnection) }, null);
				m_CopyGenericMethod = CopyMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var NotifyAllMethod = typeof(HwCapabilitiesCalFile).GetMethod("NotifyAll", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				m_NotifyAllGenericMethod = NotifyAllMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var GetIndicesMethod = typeof(HwCapabilitiesCalFile).GetMethod("GetIndices", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				m_GetIndicesGenericMethod = GetIndicesMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var GetInternalTableMethod = typeof(HwCapabilitiesCalFile).GetMethod("GetInternalTable", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				m_GetInternalTableGenericMethod = GetInternalTableMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				var BlankMethod = typeof(HwCapabilitiesCalFile).GetMethod("Blank", BindingFlags.Instance | BindingFlags.NonPublic);
				m_BlankGenericMethod = BlankMethod.MakeGenericMethod(new Type[] { m_GenCalTableType });
				// Set only after every binding succeeded, so a partial failure does not leave null
				// MethodInfo fields marked as ready.
				m_Initialized = true;
			}
		}
		
		/// <summary>
		/// Discards rows waiting for AddNewIndexes; they are never inserted and GetRow no longer
		/// finds them.
		/// </summary>
		protected override void ClearPendingAdds()
		{
			m_pendingAdds.Clear();
		}
		
		/// <summary>
		/// Reports whether any handler is attached to ItemChanged.
		/// </summary>
		protected override bool ValidItemChangedHandler()
		{
			return ItemChanged != null;
		}

		/// <summary>
		/// Emits a public class named after the table that implements IHwCapabilitiesCalTable, with
		/// one private m_ field and one public property per column, then decorates it with LINQ to
		/// SQL mapping attributes so that DataContext.GetTable can use it.
		/// </summary>
		private Type BuildCalTableType(string tableName)
		{
			// Stored before anything else so the Copy methods can build SQL from the same name
			// that the mapping uses.
			m_InternalTableName = tableName;
			var asmName = new AssemblyName("GenericCalTable");
			// Each call defines a new run-only dynamic assembly, so each Initialize pass yields a
			// distinct type even when the table name repeats.
			var dynAsm = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
			var calTableType = dynAsm.DefineDynamicModule(asmName.Name).DefineType(tableName, TypeAttributes.Public);
			// The interface lets the compiled query and the copy loops use the properties through
			// IHwCapabilitiesCalTable; CreateType fails if any interface accessor has no
			// implementation.
			calTableType.AddInterfaceImplementation(typeof(IHwCapabilitiesCalTable));

			// Index is the only column not listed in HwCapabilitiesColumn; it is the key the
			// queries filter on.
			var prop_Index = BuildFieldAndProperty(calTableType, "Index", typeof(String));
			var prop_MinFreq = BuildFieldAndProperty(calTableType, "MinFreq", typeof(Double));
			var prop_MaxFreq = BuildFieldAndProperty(calTableType, "MaxFreq", typeof(Double));
			var prop_RFPreamp = BuildFieldAndProperty(calTableType, "RFPreamp", typeof(bool));
			var prop_UWPreamp = BuildFieldAndProperty(calTableType, "UWPreamp", typeof(bool));
			var prop_MinMechAtten = BuildFieldAndProperty(calTableType, "MinMechAtten", typeof(Double));
			var prop_MaxMechAtten = BuildFieldAndProperty(calTableType, "MaxMechAtten", typeof(Double));
			var prop_MechAttenStep = BuildFieldAndProperty(calTableType, "MechAttenStep", typeof(Double));
			var prop_MaxRFInputLevel = BuildFieldAndProperty(calTableType, "MaxRFInputLevel", typeof(Double));
			var prop_MinExtRefFreq = BuildFieldAndProperty(calTableType, "MinExtRefFreq", typeof(Double));
			var prop_MaxExtRefFreq = BuildFieldAndProperty(calTableType, "MaxExtRefFreq", typeof(Double));
			var prop_EAtten = BuildFieldAndProperty(calTableType, "EAtten", typeof(bool));
			var prop_EAttenMaxFreq = BuildFieldAndProperty(calTableType, "EAttenMaxFreq", typeof(Double));
			var prop_MinEAtten = BuildFieldAndProperty(calTableType, "MinEAtten", typeof(Double));
			var prop_MaxEAtten = BuildFieldAndProperty(calTableType, "MaxEAtten", typeof(Double));
			var prop_EAttenStep = BuildFieldAndProperty(calTableType, "EAttenStep", typeof(Double));
			var prop_MaxIFBW = BuildFieldAndProperty(calTableType, "MaxIFBW", typeof(Double));
			var prop_MinIFBW = BuildFieldAndProperty(calTableType, "MinIFBW", typeof(Double));
			var prop_RFPreampMaxFreq = BuildFieldAndProperty(calTableType, "RFPreampMaxFreq", typeof(Double));
			var prop_UWPreampMaxFreq = BuildFieldAndProperty(calTableType, "UWPreampMaxFreq", typeof(Double));
			var prop_BBIQHwEnabled = BuildFieldAndProperty(calTableType, "BBIQHwEnabled", typeof(bool));
			var prop_MaxBBIQ1ChBW = BuildFieldAndProperty(calTableType, "MaxBBIQ1ChBW", typeof(Double));
			var prop_MinBBIQ1ChBW = BuildFieldAndProperty(calTableType, "MinBBIQ1ChBW", typeof(Double));
			var prop_LowBandSwitchBypass = BuildFieldAndProperty(calTableType, "LowBandSwitchBypass", typeof(bool));
			var prop_InternalTGState = BuildFieldAndProperty(calTableType, "InternalTGState", typeof(bool));
			var prop_InternalTGRFOn = BuildFieldAndProperty(calTableType, "InternalTGRFOn", typeof(bool));
			var prop_MinInternalTGOutputLevel = BuildFieldAndProperty(calTableType, "MinInternalTGOutputLevel", typeof(Double));
			var prop_MaxInternalTGOutputLevel = BuildFieldAndProperty(calTableType, "MaxInternalTGOutputLevel", typeof(Double));
			var prop_MinInternalTGAtten = BuildFieldAndProperty(calTableType, "MinInternalTGAtten", typeof(Int32));
			var prop_MaxInternalTGAtten = BuildFieldAndProperty(calTableType, "MaxInternalTGAtten", typeof(Int32));
			var prop_MinInternalTGFreq = BuildFieldAndProperty(calTableType, "MinInternalTGFreq", typeof(Double));
			var prop_MaxInternalTGFreq = BuildFieldAndProperty(calTableType, "MaxInternalTGFreq", typeof(Double));
			var prop_MinInternalTGSweepTime = BuildFieldAndProperty(calTableType, "MinInternalTGSweepTime", typeof(Double));
			var prop_MaxInternalTGSweepTime = BuildFieldAndProperty(calTableType, "MaxInternalTGSweepTime", typeof(Double));
			var prop_MinInternalTGDACValue = BuildFieldAndProperty(calTableType, "MinInternalTGDACValue", typeof(Int32));
			var prop_MaxInternalTGDACValue = BuildFieldAndProperty(calTableType, "MaxInternalTGDACValue", typeof(Int32));
			var prop_MaxRFPreselFreq = BuildFieldAndProperty(calTableType, "MaxRFPreselFreq", typeof(Double));
			var prop_TGCutOffPoint = BuildFieldAndProperty(calTableType, "TGCutOffPoint", typeof(Double));
			var prop_LOOverSweptLimitFreq = BuildFieldAndProperty(calTableType, "LOOverSweptLimitFreq", typeof(Double));
			var prop_RFPreampMinFreq = BuildFieldAndProperty(calTableType, "RFPreampMinFreq", typeof(Double));
			var prop_RFPreampRFPreselMinFreq = BuildFieldAndProperty(calTableType, "RFPreampRFPreselMinFreq", typeof(Double));
			var prop_IsTuneAndListenSupported = BuildFieldAndProperty(calTableType, "IsTuneAndListenSupported", typeof(bool));
			var prop_PxiTriggerSuppported = BuildFieldAndProperty(calTableType, "PxiTriggerSuppported", typeof(bool));
			
			// The TableAttribute is built through its default constructor with its first reflected
			// property set to tableName, which carries the table name into the mapping.
			var tableProps = typeof(TableAttribute).GetProperties();
			CustomAttributeBuilder tableAttrBuilder = new CustomAttributeBuilder(typeof(TableAttribute).GetConstructor(Type.EmptyTypes), new object[] { }, new[] { tableProps[0] }, new object[] { tableName });
			calTableType.SetCustomAttribute(tableAttrBuilder);

			var columnType = typeof(ColumnAttribute);
			// Index is the primary key, stored as varchar(max) NOT NULL; with no Name given, the
			// column name defaults to the property name Index.
			CustomAttributeBuilder prop_Index_attr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Storage"), columnType.GetProperty("DbType"),columnType.GetProperty("IsPrimaryKey") },
				new object[] { "m_Index", "varchar(max) NOT NULL", true });
			prop_Index.SetCustomAttribute(prop_Index_attr);
			// Storage names the m_ field that BuildFieldAndProperty defines, letting LINQ to SQL
			// read and write the field directly; the two strings must stay in step or the mapping
			// fails.
			CustomAttributeBuilder prop_MinFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinFreq", "m_MinFreq", "Float NOT NULL" });
			prop_MinFreq.SetCustomAttribute(prop_MinFreqAttr);
			CustomAttributeBuilder prop_MaxFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxFreq", "m_MaxFreq", "Float NOT NULL" });
			prop_MaxFreq.SetCustomAttribute(prop_MaxFreqAttr);
			CustomAttributeBuilder prop_RFPreampAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "RFPreamp", "m_RFPreamp", "Bit NOT NULL" });
			prop_RFPreamp.SetCustomAttribute(prop_RFPreampAttr);
			CustomAttributeBuilder prop_UWPreampAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "UWPreamp", "m_UWPreamp", "Bit NOT NULL" });
			prop_UWPreamp.SetCustomAttribute(prop_UWPreampAttr);
			
			CustomAttributeBuilder prop_MinMechAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinMechAtten", "m_MinMechAtten", "Float NOT NULL" });
			prop_MinMechAtten.SetCustomAttribute(prop_MinMechAttenAttr);
			CustomAttributeBuilder prop_MaxMechAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxMechAtten", "m_MaxMechAtten", "Float NOT NULL" });
			prop_MaxMechAtten.SetCustomAttribute(prop_MaxMechAttenAttr);
			CustomAttributeBuilder prop_MechAttenStepAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MechAttenStep", "m_MechAttenStep", "Float NOT NULL" });
			prop_MechAttenStep.SetCustomAttribute(prop_MechAttenStepAttr);
			CustomAttributeBuilder prop_MaxRFInputLevelAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxRFInputLevel", "m_MaxRFInputLevel", "Float NOT NULL" });
			prop_MaxRFInputLevel.SetCustomAttribute(prop_MaxRFInputLevelAttr);
			CustomAttributeBuilder prop_MinExtRefFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinExtRefFreq", "m_MinExtRefFreq", "Float NOT NULL" });
			prop_MinExtRefFreq.SetCustomAttribute(prop_MinExtRefFreqAttr);
			CustomAttributeBuilder prop_MaxExtRefFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxExtRefFreq", "m_MaxExtRefFreq", "Float NOT NULL" });
			prop_MaxExtRefFreq.SetCustomAttribute(prop_MaxExtRefFreqAttr);
			CustomAttributeBuilder prop_EAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "EAtten", "m_EAtten", "Bit NOT NULL" });
			prop_EAtten.SetCustomAttribute(prop_EAttenAttr);
			CustomAttributeBuilder prop_EAttenMaxFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "EAttenMaxFreq", "m_EAttenMaxFreq", "Float NOT NULL" });
			prop_EAttenMaxFreq.SetCustomAttribute(prop_EAttenMaxFreqAttr);
			CustomAttributeBuilder prop_MinEAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinEAtten", "m_MinEAtten", "Float NOT NULL" });
			prop_MinEAtten.SetCustomAttribute(prop_MinEAttenAttr);
			CustomAttributeBuilder prop_MaxEAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxEAtten", "m_MaxEAtten", "Float NOT NULL" });
			prop_MaxEAtten.SetCustomAttribute(prop_MaxEAttenAttr);
			CustomAttributeBuilder prop_EAttenStepAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "EAttenStep", "m_EAttenStep", "Float NOT NULL" });
			prop_EAttenStep.SetCustomAttribute(prop_EAttenStepAttr);
			CustomAttributeBuilder prop_MaxIFBWAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxIFBW", "m_MaxIFBW", "Float NOT NULL" });
			prop_MaxIFBW.SetCustomAttribute(prop_MaxIFBWAttr);
			CustomAttributeBuilder prop_MinIFBWAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinIFBW", "m_MinIFBW", "Float NOT NULL" });
			prop_MinIFBW.SetCustomAttribute(prop_MinIFBWAttr);
			CustomAttributeBuilder prop_RFPreampMaxFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "RFPreampMaxFreq", "m_RFPreampMaxFreq", "Float NOT NULL" });
			prop_RFPreampMaxFreq.SetCustomAttribute(prop_RFPreampMaxFreqAttr);
			CustomAttributeBuilder prop_UWPreampMaxFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "UWPreampMaxFreq", "m_UWPreampMaxFreq", "Float NOT NULL" });
			prop_UWPreampMaxFreq.SetCustomAttribute(prop_UWPreampMaxFreqAttr);
			// From BBIQHwEnabled onward the DbType strings omit NOT NULL, unlike the columns
			// above, while the mapped properties remain non-nullable CLR types.
			CustomAttributeBuilder prop_BBIQHwEnabledAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "BBIQHwEnabled", "m_BBIQHwEnabled", "Bit" });
			prop_BBIQHwEnabled.SetCustomAttribute(prop_BBIQHwEnabledAttr);
			CustomAttributeBuilder prop_MaxBBIQ1ChBWAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxBBIQ1ChBW", "m_MaxBBIQ1ChBW", "Float" });
			prop_MaxBBIQ1ChBW.SetCustomAttribute(prop_MaxBBIQ1ChBWAttr);
			CustomAttributeBuilder prop_MinBBIQ1ChBWAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinBBIQ1ChBW", "m_MinBBIQ1ChBW", "Float" });
			prop_MinBBIQ1ChBW.SetCustomAttribute(prop_MinBBIQ1ChBWAttr);
			CustomAttributeBuilder prop_LowBandSwitchBypassAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "LowBandSwitchBypass", "m_LowBandSwitchBypass", "Bit" });
			prop_LowBandSwitchBypass.SetCustomAttribute(prop_LowBandSwitchBypassAttr);
			CustomAttributeBuilder prop_InternalTGStateAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "InternalTGState", "m_InternalTGState", "Bit" });
			prop_InternalTGState.SetCustomAttribute(prop_InternalTGStateAttr);
			CustomAttributeBuilder prop_InternalTGRFOnAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "InternalTGRFOn", "m_InternalTGRFOn", "Bit" });
			prop_InternalTGRFOn.SetCustomAttribute(prop_InternalTGRFOnAttr);
			CustomAttributeBuilder prop_MinInternalTGOutputLevelAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinInternalTGOutputLevel", "m_MinInternalTGOutputLevel", "Float" });
			prop_MinInternalTGOutputLevel.SetCustomAttribute(prop_MinInternalTGOutputLevelAttr);
			CustomAttributeBuilder prop_MaxInternalTGOutputLevelAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxInternalTGOutputLevel", "m_MaxInternalTGOutputLevel", "Float" });
			prop_MaxInternalTGOutputLevel.SetCustomAttribute(prop_MaxInternalTGOutputLevelAttr);
			// Int columns map to the Int32 properties declared for MinInternalTGAtten and the DAC
			// values, matching the int casts in the indexer setter.
			CustomAttributeBuilder prop_MinInternalTGAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinInternalTGAtten", "m_MinInternalTGAtten", "Int" });
			prop_MinInternalTGAtten.SetCustomAttribute(prop_MinInternalTGAttenAttr);
			CustomAttributeBuilder prop_MaxInternalTGAttenAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxInternalTGAtten", "m_MaxInternalTGAtten", "Int" });
			prop_MaxInternalTGAtten.SetCustomAttribute(prop_MaxInternalTGAttenAttr);
			CustomAttributeBuilder prop_MinInternalTGFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinInternalTGFreq", "m_MinInternalTGFreq", "Float" });
			prop_MinInternalTGFreq.SetCustomAttribute(prop_MinInternalTGFreqAttr);
			CustomAttributeBuilder prop_MaxInternalTGFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxInternalTGFreq", "m_MaxInternalTGFreq", "Float" });
			prop_MaxInternalTGFreq.SetCustomAttribute(prop_MaxInternalTGFreqAttr);
			CustomAttributeBuilder prop_MinInternalTGSweepTimeAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinInternalTGSweepTime", "m_MinInternalTGSweepTime", "Float" });
			prop_MinInternalTGSweepTime.SetCustomAttribute(prop_MinInternalTGSweepTimeAttr);
			CustomAttributeBuilder prop_MaxInternalTGSweepTimeAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxInternalTGSweepTime", "m_MaxInternalTGSweepTime", "Float" });
			prop_MaxInternalTGSweepTime.SetCustomAttribute(prop_MaxInternalTGSweepTimeAttr);
			CustomAttributeBuilder prop_MinInternalTGDACValueAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MinInternalTGDACValue", "m_MinInternalTGDACValue", "Int" });
			prop_MinInternalTGDACValue.SetCustomAttribute(prop_MinInternalTGDACValueAttr);
			CustomAttributeBuilder prop_MaxInternalTGDACValueAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxInternalTGDACValue", "m_MaxInternalTGDACValue", "Int" });
			prop_MaxInternalTGDACValue.SetCustomAttribute(prop_MaxInternalTGDACValueAttr);
			CustomAttributeBuilder prop_MaxRFPreselFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "MaxRFPreselFreq", "m_MaxRFPreselFreq", "Float" });
			prop_MaxRFPreselFreq.SetCustomAttribute(prop_MaxRFPreselFreqAttr);
			CustomAttributeBuilder prop_TGCutOffPointAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "TGCutOffPoint", "m_TGCutOffPoint", "Float" });
			prop_TGCutOffPoint.SetCustomAttribute(prop_TGCutOffPointAttr);
			CustomAttributeBuilder prop_LOOverSweptLimitFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "LOOverSweptLimitFreq", "m_LOOverSweptLimitFreq", "Float" });
			prop_LOOverSweptLimitFreq.SetCustomAttribute(prop_LOOverSweptLimitFreqAttr);
			CustomAttributeBuilder prop_RFPreampMinFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "RFPreampMinFreq", "m_RFPreampMinFreq", "Float" });
			prop_RFPreampMinFreq.SetCustomAttribute(prop_RFPreampMinFreqAttr);
			CustomAttributeBuilder prop_RFPreampRFPreselMinFreqAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "RFPreampRFPreselMinFreq", "m_RFPreampRFPreselMinFreq", "Float" });
			prop_RFPreampRFPreselMinFreq.SetCustomAttribute(prop_RFPreampRFPreselMinFreqAttr);
			CustomAttributeBuilder prop_IsTuneAndListenSupportedAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "IsTuneAndListenSupported", "m_IsTuneAndListenSupported", "Bit" });
			prop_IsTuneAndListenSupported.SetCustomAttribute(prop_IsTuneAndListenSupportedAttr);
			CustomAttributeBuilder prop_PxiTriggerSuppportedAttr = new CustomAttributeBuilder(columnType.GetConstructor(Type.EmptyTypes), new object[] { },
				new[] { columnType.GetProperty("Name"), columnType.GetProperty("Storage"), columnType.GetProperty("DbType") },
				new object[] { "PxiTriggerSuppported", "m_PxiTriggerSuppported", "Bit" });
			prop_PxiTriggerSuppported.SetCustomAttribute(prop_PxiTriggerSuppportedAttr);

			// CreateType finalizes the type; no further members or attributes can be added to it
			// after this call.
			return calTableType.CreateType();
		}
		/// <summary>
		/// Defines a private field "m_" + name and a public property with virtual accessors that
		/// just store and load that field, wired explicitly to the interface accessors of the same
		/// name.
		/// </summary>
		private PropertyBuilder BuildFieldAndProperty(TypeBuilder tb, string name, Type fieldType)
		{
			// The "m_" prefix must match the Storage strings given in BuildCalTableType.
			var field = tb.DefineField("m_" + name, fieldType, FieldAttributes.Private);
			var prop = tb.DefineProperty(name, PropertyAttributes.None, fieldType, null);
			
			// Virtual plus NewSlot gives the accessor its own vtable slot, which
			// DefineMethodOverride can then bind to the interface method.
			var setter = tb.DefineMethod("set_" + name,
	                                              MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName,
	                                              typeof(void), new Type[] { fieldType });
			var setterIL = setter.GetILGenerator();
			setterIL.Emit(OpCodes.Ldarg_0); // [this]
			setterIL.Emit(OpCodes.Ldarg_1); // value, this
			setterIL.Emit(OpCodes.Stfld,field); // empty
			setterIL.Emit(OpCodes.Ret);
			prop.SetSetMethod(setter);
			// GetMethod returns null when IHwCapabilitiesCalTable lacks a matching set_ accessor,
			// and the override definition then fails, so the interface must declare every property
			// built here.
			tb.DefineMethodOverride(setter, typeof(IHwCapabilitiesCalTable).GetMethod("set_" + name));

			var getter = tb.DefineMethod("get_" + name,
	                                              MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName,
	                                              fieldType, new Type[] { });
			var getterIL = getter.GetILGenerator();
			getterIL.Emit(OpCodes.Ldarg_0); // [this]
			getterIL.Emit(OpCodes.Ldfld, field); // value, this
			getterIL.Emit(OpCodes.Ret);
			prop.SetGetMethod(getter);
			// Same rule for get_ accessors; a type mismatch with the interface property also stops
			// the emitted type from loading.
			tb.DefineMethodOverride(getter, typeof(IHwCapabilitiesCalTable).GetMethod("get_" + name));

			// The PropertyBuilder is returned so BuildCalTableType can attach the Column attribute
			// to it.
			return prop;
		}
	}
}
