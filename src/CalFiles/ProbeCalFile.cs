/*
 * Keeps an Entity Framework context over the probe calibration tables and answers lookups and
 * edits of probe rows and their correction-filter coefficients. Rows are keyed by probe id, model,
 * serial number and input port, and optionally by gain and impedance. Most public members take
 * m_Lock, call Initialize to build the connection and context on first use, and then go through
 * QueryProbes, which runs a cached compiled query and falls back to rows that are only added in
 * memory. Edits stay in m_Context until Update writes each row through its own short-lived context
 * and reloads it, while Refresh discards the cached state. Initialize also stores reflection hooks
 * that let the base class read, copy, blank and notify on the table named by FileName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.EntityClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.SqlClient;
using Agilent.Physics;

namespace Agilent.SAPhysics.AlignData.CalFiles
{
	public class ProbeCalFile : BaseEfCalFile
	{
		public delegate void ItemChangedEventHandler(object sender, ProbeRowChangedEventArgs e);

		/// <summary>
		/// Shared by m_Context and by every short-lived context the write methods open, so all of
		/// them reach the same store.
		/// </summary>
		private EntityConnection m_Connection;
		private AlignDataEntities m_Context;
		/// <summary>
		/// Built lazily by GetCompiledQuery and set back to null whenever RefreshContext replaces
		/// m_Context.
		/// </summary>
		private Func<AlignDataEntities, ProbeParameters, IEnumerable<ProbeRow>> m_CompiledProbeQuery = null;

		public event ItemChangedEventHandler ItemChanged;

		/// <summary>
		/// With direct access off, the getter yields NaN and the setter does nothing. Otherwise a
		/// missing probe or index throws, because GetCoefficientValue signals absence with NaN; a
		/// stored coefficient whose value is NaN throws the same way.
		/// </summary>
		public double this[ProbeParameters parameters, int index]
		{
			get
			{
				if (m_NoDirectAccess)
					return double.NaN;
				double value = GetCoefficientValue(parameters, index);
				if (double.IsNaN(value))
					throw new IndexOutOfRangeException(string.Format("Parameters: {0}; Index: {1}", parameters, index));
				return value;
			}
			set 
			{
				if (m_NoDirectAccess)
					return;
				// A missing index is added rather than rejected, so false here only means that no
				// probe row matched the parameters.
				if(!SetCoefficientValue(parameters, index, value))
					throw new IndexOutOfRangeException(string.Format("Parameters: {0} not in Probe table", parameters));
			}
		}

		/// <summary>
		/// inputPort.Value throws InvalidOperationException when inputPort is null. Gain and
		/// Impedance are left unset, and QueryProbes ignores either one whose value is -1.
		/// </summary>
		public static ProbeParameters BuildProbeKeyParameters(int id, string model, string serial, int? inputPort)
		{
			return new ProbeParameters() {ProbeId = id, ProbeModel = model, 
				ProbeSerialNumber = serial, InputPort = inputPort.Value};
		}

		/// <summary>
		/// Unlike the plain key, this key also pins gain and impedance, so it selects one
		/// calibrated row; a null input throws on .Value.
		/// </summary>
		public static ProbeParameters BuildCalProbeKeyParameters(int probeID, string probeModel, string probeSerialNumber, 
            int? input, double impedance, double gain)
		{
			return new ProbeParameters() { ProbeId = probeID, ProbeModel = probeModel, ProbeSerialNumber = probeSerialNumber, 
				InputPort = input.Value, Impedance = impedance, Gain = gain };
		}

        /// <summary>
        /// Returns null, not an empty list, when no probe matches; the indices come back ascending,
        /// so stored indices 3, 1, 2 give [1, 2, 3]. Unlike most members it takes no m_Lock and
        /// ignores m_NoDirectAccess.
        /// </summary>
        public List<int> GetCoefficientIndices(ProbeParameters parameters)
        {
            Initialize();
            List<int> coeffsIndex = null;
            ProbeRow probeRow;
            if (QueryProbes(parameters, out probeRow))
                coeffsIndex = (from x in probeRow.ProbeCorrectionFilterCoeffsValues
                     orderby x.Index select x.Index).ToList();

            return coeffsIndex;
        }

        /// <summary>
        /// Works as an upsert in memory. When a probe row matches, the first coefficient with that
        /// index is overwritten, or a new one is added to the row's collection; nothing reaches the
        /// store until Update or writeProbesDataToDisk.
        /// </summary>
        public bool SetCoefficientValue(ProbeParameters parameters, int index, double value)
		{
			lock(m_Lock)
			{
				Initialize();
				if(m_NoDirectAccess)
					return false;
				ProbeRow probeRow;
				bool found;
				if (QueryProbes(parameters, out probeRow))
				{
					var seq = probeRow.ProbeCorrectionFilterCoeffsValues.Where(coeffs => coeffs.Index == index);
					ProbeCorrectionFilterCoeffsValue coeffs;
					if (seq.Count() == 0)
					{
						// The new coefficient joins the row's own collection, which is how
						// writeProbesDataToDisk later finds it as an index addition.
						coeffs = new ProbeCorrectionFilterCoeffsValue();      
						probeRow.ProbeCorrectionFilterCoeffsValues.Add(coeffs);
						coeffs.Index = index;
					}
					else
					{
						coeffs = seq.First();  
					}
					coeffs.Value = value;
					found = true;
				}
				else
				{
					found = false;
				}

				return found;
			}
		}

		/// <summary>
		/// NaN comes back both when no probe matches and when the probe has no coefficient at that
		/// index, so callers cannot tell the two apart.
		/// </summary>
		public double GetCoefficientValue(ProbeParameters parameters, int index)
		{
			lock(m_Lock)
			{
				Initialize();
				if (m_NoDirectAccess)
					return double.NaN;
				double coeffsValue = double.NaN;		//Will return this if value not found.

				ProbeRow probeRow;
				if (QueryProbes(parameters, out probeRow))
				{
					var seq = probeRow.ProbeCorrectionFilterCoeffsValues.Where(coeffs => coeffs.Index == index);

					if (seq.Count() != 0)
					{
						coeffsValue = seq.First().Value;
					}
				}

				return coeffsValue;
			}
		}

		public ProbeRow[] GetProbeRows(ProbeParameters parameters)
		{
			lock (m_Lock)
			{
				Initialize();
				ProbeRow[] probeRow;
				// The array overload never returns an empty result: when nothing matches, it hands
				// back a single blank ProbeRow that it has also added to m_Context.
				QueryProbes(parameters, out probeRow);

				return probeRow;
			}
		}

		/// <summary>
		/// Queries the store only, so rows that are merely added to m_Context are not included;
		/// returns null, not an empty array, when no row uses the port.
		/// </summary>
		public ProbeRow[] GetProbeRowsForPort(int port)
		{
			lock (m_Lock)
			{
				Initialize();
				ProbeRow[] returnValue = null;
  				lock (m_DatabaseConnection)
 				{
					var query = m_Context.ProbeRows.Where(table => table.InputPort == port).AsEnumerable();
					if(query.Count() != 0)
						returnValue = query.ToArray();
				}
				return returnValue;
			}
		}

		/// <summary>
		/// Returns the plain key for a probe already known at that port. If the probe is unknown
		/// but its id and model appear in SupportedProbes, a row is created from the nominal
		/// values; if neither is found, it returns null.
		/// </summary>
		public ProbeParameters GetUserProbeInfo(int id, string model, string serial, int inputPort)
		{
			lock(m_Lock)
			{
				Initialize();
				if (m_NoDirectAccess)
					return null;

				ProbeParameters supportedProbe = BuildSupportedProbeParameters(id, model);
				ProbeParameters key = BuildProbeKeyParameters(id, model, serial, inputPort);
				ProbeRow probeRow = null;
				if (!QueryProbes(key, out probeRow))
				{
					var spProbe = QuerySupportedProbes(supportedProbe);
					if (spProbe == null)
						key = null;
					else
					{
						// The new row is only added to m_Context and reaches the store when Update
						// saves it. Gain starts at 1.0 because the supported-probe entry provides
						// no gain.
						probeRow = new ProbeRow();
						probeRow.ProbeID = id;
						probeRow.ProbeModel = model;
						probeRow.ProbeSerialNumber = serial;
						probeRow.InputPort = inputPort;
						probeRow.Attenuation = spProbe.Attenuation;
						probeRow.Calibrated = spProbe.Calibrated;
						probeRow.Coupling = spProbe.Coupling;
						probeRow.Description = spProbe.Description;
						probeRow.Differential = spProbe.Differential;
						probeRow.Impedance = spProbe.Impedance;
						probeRow.MeasuredOffsetDac = spProbe.MeasuredOffsetDac;
						probeRow.OffsetSlope = spProbe.OffsetSlope;
						probeRow.Gain = 1.0;
						m_Context.ProbeRows.AddObject(probeRow);
					}
				}

				return key;
			}
		}

		/// <summary>
		/// Like the other getters below, this returns a fixed default when the key matches no row
		/// or the column is null.
		/// </summary>
		public string GetUserProbeModel(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				string model = "";	//Default
				ProbeRow probeRow;
				if(QueryProbes(key, out probeRow))
				{
					model = probeRow.ProbeModel;
				}
				return model;
			}
		}

		public string GetUserProbeSerialNumber(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				string serial = "";		//Default
				ProbeRow probeRow;
				if(QueryProbes(key, out probeRow))
				{
					serial = probeRow.ProbeSerialNumber;
				}
				return serial;
			}
		}

		/// <summary>
		/// Looks up nominal data by id and model in SupportedProbes, not the per-port probe rows;
		/// the result is 0.0 when there is no entry or no attenuation.
		/// </summary>
		public double GetNominalProbeAttenuation(int id, string model)
		{
			lock(m_Lock)
			{
				Initialize();
				ProbeParameters key = BuildSupportedProbeParameters(id, model);
				double attenuation = 0.0;		//Default
				SupportedProbe probe = QuerySupportedProbes(key);
				if(probe != null)
				{
					if(probe.Attenuation != null)
						attenuation = probe.Attenuation.Value;
				}
				return attenuation;
			}
		}

		public double GetUserProbeAttenuation(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				double attenuation = 0.0;		//Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.Attenuation != null)
						attenuation = probe.Attenuation.Value;
				}
				return attenuation;
			}
		}

		/// <summary>
		/// The change stays in m_Context until Update. A key that matches no row is ignored without
		/// any error, as in the other setters here.
		/// </summary>
		public void SetUserProbeAttenuation(ProbeParameters key, double arg) 
		{
			lock(m_Lock)
			{
				Initialize();
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					probe.Attenuation = arg;
				}
			}
		}

		public string GetUserProbeCoupling(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				string coupling = "";   //Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					// Coupling is returned as stored, so a null column gives null rather than the
					// empty default.
					if(probe != null)
						coupling = probe.Coupling;
				}
				return coupling;
			}
		}

		public void SetUserProbeCoupling(ProbeParameters key, string arg) 
		{
			lock(m_Lock)
			{
				Initialize();
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					probe.Coupling = arg;
				}
			}
		}

		public bool GetUserProbeDifferential(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				bool differential = false;		//Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.Differential != null)
						differential = probe.Differential.Value;
				}

				return differential;
			}
		}

		public double GetUserProbeImpedance(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				double impedance = 0.0;		//Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.Impedance != null)
						impedance = probe.Impedance.Value;
				}

				return impedance;
			}
		}

		public int GetMeasuredProbeOffsetDac(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				// 0x8000 is returned both when no row matches and when the row has no measured
				// value.
				int offset = 0x8000;		//Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.MeasuredOffsetDac != null)
						offset = probe.MeasuredOffsetDac.Value;
				}

				return offset;
			}
		}

		public void SetMeasuredProbeOffsetDac(ProbeParameters key, int arg) 
		{
			lock(m_Lock)
			{
				Initialize();
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					probe.MeasuredOffsetDac = arg;
				}
			}
		}

		public double GetUserProbeOffsetSlope(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				double slope = 0.0;		//Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.OffsetSlope != null)
						slope = probe.OffsetSlope.Value;
				}

				return slope;
			}
		}

		public double GetUserProbeCalibrated(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				double calibrated = 0.0;       //Default
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.Calibrated != null)
						calibrated = probe.Calibrated.Value;
				}

				return calibrated;
			}
		}

		public void SetUserProbeCalibrated(ProbeParameters key, double arg) 
		{
			lock(m_Lock)
			{
				Initialize();
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					probe.Calibrated = arg;
				}
			}

		}

		public string GetUserProbeDescription(ProbeParameters key)
		{
			lock(m_Lock)
			{
				Initialize();
				string description = "";
				ProbeRow probe;
				if(QueryProbes(key, out probe))
				{
					if(probe.Description != null)
						description = probe.Description;
				}

				return description;
			}
		}

		/// <summary>
		/// Saves one row's own columns through a fresh context on the shared connection, leaving
		/// its coefficients aside. The key ignores gain and impedance, so the first stored row with
		/// the same id, model, serial and port receives the values, and m_Context's copy is then
		/// reloaded from the store.
		/// </summary>
		public void writeBasicProbesDataToDisk(ProbeRow row)
		{
			lock (m_Lock)
			{
				ProbeParameters key = BuildProbeKeyParameters(row.ProbeID, row.ProbeModel, row.ProbeSerialNumber, row.InputPort);
				using(var context = new AlignDataEntities(m_Connection))
				{
					ProbeRow dbRow;
					// Passing context makes the lookup run there instead of in m_Context, and
					// false keeps it from adding a placeholder row.
					if(QueryProbes(key, out dbRow, false, context))
					{
						// ApplyCurrentValues copies row's scalar values onto the entity that
						// context tracks with the same entity key.
						context.ProbeRows.ApplyCurrentValues(row);
					}
					else
					{
						// An entity can be attached to only one ObjectContext at a time, so it
						// leaves m_Context before joining the new context.
						m_Context.Detach(row);
						context.ProbeRows.AddObject(row);
					}

					SafeSubmit(context, context.ProbeRows);
				}

				RefreshMasterRowFromDb(key);
			}
		}

		/// <summary>
		/// Saves the row together with its coefficients. The key uses Impedance.Value and
		/// Gain.Value, so a row with a null gain or impedance throws InvalidOperationException
		/// here.
		/// </summary>
		public void writeProbesDataToDisk(ProbeRow row)
		{
			lock(m_Lock)
			{
				ProbeParameters key = BuildCalProbeKeyParameters(row.ProbeID, row.ProbeModel, row.ProbeSerialNumber, row.InputPort,
					row.Impedance.Value, row.Gain.Value);
				using(var context = new AlignDataEntities(m_Connection))
				{
					ProbeRow dbRow;
					if(QueryProbes(key, out dbRow, false, context))
					{
						context.ProbeRows.ApplyCurrentValues(row);

						var indexComparer = new LambdaEqualComparer<ProbeCorrectionFilterCoeffsValue>(
							(x, y) => x.Index == y.Index);
						var fullComparer = new LambdaEqualComparer<ProbeCorrectionFilterCoeffsValue>(
							(x, y) => x.Index == y.Index && x.Value == y.Value);

						// Coefficients are diffed by Index. With stored indices {0, 1, 2} and
						// in-memory indices {1, 2, 3}, the removals are {0} and the additions are
						// {3}.
						var indexRemovals = dbRow.ProbeCorrectionFilterCoeffsValues.Except(row.ProbeCorrectionFilterCoeffsValues, indexComparer);
						var indexAdditions = row.ProbeCorrectionFilterCoeffsValues.Except(dbRow.ProbeCorrectionFilterCoeffsValues, indexComparer);
						// This keeps every in-memory coefficient that is not a new index, changed
						// or not, so in the example above both 1 and 2 are applied. Except also
						// drops duplicates under the comparer.
						var edits = row.ProbeCorrectionFilterCoeffsValues.Except(indexAdditions, fullComparer);

						indexRemovals.ToList().ForEach(value => 
						{
							context.ProbeCorrectionFilterCoeffsValues.DeleteObject(value);
						});

						indexAdditions.ToList().ForEach(value =>
						{
							// Additions belong to the row tracked by m_Context, so each is
							// detached before it joins dbRow in the other context.
							m_Context.Detach(value);
							dbRow.ProbeCorrectionFilterCoeffsValues.Add(value);
						});

						edits.ToList().ForEach(value => { context.ProbeCorrectionFilterCoeffsValues.ApplyCurrentValues(value); });
					}
					else
					{
						// The coefficients are listed first because detaching the row also cuts
						// its relationships in m_Context, which would empty the collection.
						var coeffs = row.ProbeCorrectionFilterCoeffsValues.ToList();
						m_Context.Detach(row);
						dbRow = row;
						context.ProbeRows.AddObject(dbRow);
						coeffs.ForEach(value =>
						{
							m_Context.Detach(value);
							dbRow.ProbeCorrectionFilterCoeffsValues.Add(value);
						});
					}

					SafeSubmit(context, dbRow);
				}

				// Reloads the matching row in m_Context so it carries the values now in the store.
				RefreshMasterRowFromDb(key);
			}
		}

        public override void Update()
		{
			lock (m_Lock)
			{
				if (m_NoDirectAccess)
					return;
				Initialize();

				// Each row is saved through its own short-lived context, one row at a time. The rows,
				// those only added to m_Context included, are listed before the first write.
				var rows = m_Context.ProbeRows.ToList();
				// ToList above runs a store query, which returns tracked instances with their
				// in-memory edits but cannot see added rows, so those are taken from the state
				// manager.
				rows.AddRange(m_Context.ObjectStateManager.GetObjectStateEntries(EntityState.Added).Select(x => x.Entity).OfType<ProbeRow>());
				foreach(ProbeRow row in rows)
				{
					writeProbesDataToDisk(row);
				}
			}
		}

		/// <summary>
		/// Null parameters make the whole context and the compiled query be replaced rather than a
		/// single row reloaded.
		/// </summary>
		public override void Refresh()
		{
			Refresh(null);
		}

		public void Refresh(ProbeParameters parameters)
		{
			lock (m_Lock)
			{
				if (m_NoDirectAccess)
					return;
				Initialize();

				RefreshMasterRowFromDb(parameters);

				// Listeners get a null row and a null value rather than the specific row that was
				// reloaded.
				SendItemChanged(null, null);
			}
		}

		/// <summary>
		/// Runs once per instance and takes no lock itself, so it depends on its callers for
		/// serialization. The hooks are found by name, and GetMethod returns null for a name that
		/// does not exist, so the method names below must stay in step with these strings.
		/// </summary>
		protected override void Initialize()
		{
			if(!m_Initialized)
			{
				m_Connection = new EntityConnection(EntityConnectionString);
				m_Context = new AlignDataEntities(m_Connection);
				m_GetInternalTableGenericMethod = typeof(ProbeCalFile).GetMethod("GetEntireTable", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				m_NotifyAllGenericMethod = typeof(ProbeCalFile).GetMethod("NotifyListeners", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				m_AddNewIndexesGenericMethod = typeof(ProbeCalFile).GetMethod("AddIndices", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				m_CopyGenericMethod = typeof(ProbeCalFile).GetMethod("CopyFromDb", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				m_BlankGenericMethod = typeof(ProbeCalFile).GetMethod("DeleteRows", BindingFlags.NonPublic | BindingFlags.Instance);
				m_Initialized = true;
			}
		}

		/// <summary>
		/// Deleting an entity in the Added state detaches it, so unsaved rows are dropped without
		/// touching the store. Deleting an added probe detaches its added coefficients too, so
		/// their entries are skipped.
		/// </summary>
		protected override void ClearPendingAdds()
		{
			// The added entries are copied to a list first, because each DeleteObject changes the
			// state manager while it is being enumerated.
			foreach(var addedEntry in m_Context.ObjectStateManager.GetObjectStateEntries(EntityState.Added).ToList())
			{
				if(addedEntry.State != EntityState.Detached)
				{
					m_Context.DeleteObject(addedEntry.Entity);
				}
			}
		}

		/// <summary>
		/// Lets the base class check whether anyone is subscribed before it raises notifications.
		/// </summary>
		protected override bool ValidItemChangedHandler()
		{
			return ItemChanged != null;
		}

		private void AddIndices()
		{
		}

		/// <summary>
		/// Reached through the notify hook stored in Initialize.
		/// </summary>
		private void NotifyListeners()
		{
			SendItemChanged(null, null);
		}

		/// <summary>
		/// Reached through reflection. It returns the whole store table named by FileName as a
		/// typed list boxed in object, or null for any other name; pending adds are not included.
		/// </summary>
		private object GetEntireTable()
		{
			object probeData = null;
			lock(m_DatabaseConnection)
			{
                if (FileName == "SupportedProbes")
                {
                    probeData = (from row in m_Context.SupportedProbes select row).ToList();
                }
                else if(FileName == "Probes")
                {
                    probeData = (from row in m_Context.ProbeRows select row).ToList();
				}
				else if(FileName == "ProbeCorrectionFilterCoeffsValues")
				{
					probeData = (from row in m_Context.ProbeCorrectionFilterCoeffsValues select row).ToList();
				}
			}
			
			return probeData;
		}

		private void SendItemChanged(object row, ProbeCorrectionFilterCoeffsValue value)
		{
			if (ItemChanged != null)
				ItemChanged(this, new ProbeRowChangedEventArgs(row, value));
		}

		/// <summary>
		/// Invoked through reflection (see Initialize). Existing destination rows are deleted and
		/// saved before the bulk copy, so copied rows do not land beside the old ones. The source
		/// table is read whole, named by FileName and quoted; for the probe and coefficient tables,
		/// which DeleteRows empties together, both are copied, probes first, with their UniqueIDs
		/// kept so the coefficients still point at them. Afterwards the context is replaced so
		/// cached entities do not show the deleted rows.
		/// </summary>
		private void CopyFromDb(SqlConnection fromDb)
		{
 			lock(m_DatabaseConnection)
			{
				lock(fromDb)
				{
					DeleteRows();

					bool probeTables = FileName == "Probes" || FileName == "ProbeCorrectionFilterCoeffsValues";
					foreach (string table in probeTables ? new[] { "Probes", "ProbeCorrectionFilterCoeffsValues" } : new[] { FileName })
					{
						var cmd = new SqlCommand(String.Format("SELECT * FROM {0}", new SqlCommandBuilder().QuoteIdentifier(table)), fromDb);
						var reader = cmd.ExecuteReader();

						using (SqlBulkCopy copy = new SqlBulkCopy(m_DatabaseConnection, SqlBulkCopyOptions.KeepIdentity, m_CopyTransaction))
						{
							try
							{
								copy.DestinationTableName = table;
								copy.WriteToServer(reader);
							}
							catch (Exception e)
							{
								throw new Exception("Error in Copy" + Environment.NewLine + e.Message);
							}
							finally
							{
								reader.Close();
							}
						}
					}

					RefreshContext();
				}
			}
		}

		/// <summary>
		/// Deletes the rows of the FileName table and saves; for the probe and coefficient tables,
		/// every probe row with its coefficients. Blank runs it through reflection.
		/// </summary>
		private void DeleteRows()
		{
			lock(m_DatabaseConnection)
			{
				if (FileName == "SupportedProbes")
				{
					(from d in m_Context.SupportedProbes select d).ToList().ForEach(row => { m_Context.DeleteObject(row); });
				}
				else if (FileName == "Probes" || FileName == "ProbeCorrectionFilterCoeffsValues")
				{
					(from d in m_Context.ProbeRows select d).ToList().ForEach(row =>
					{
						// The coefficient collection is copied before the loop because
						// DeleteObject removes each entity from the collection as it goes, and a
						// row's coefficients are deleted before the row itself.
						row.ProbeCorrectionFilterCoeffsValues.ToList().ForEach(value => { m_Context.DeleteObject(value); });
						m_Context.DeleteObject(row);
					});
				}

				m_Context.SaveChanges();
			}
		}

		/// <summary>
		/// Pending changes in the replaced context are not saved. When direct access is off, the
		/// current context is kept.
		/// </summary>
		private void RefreshContext()
		{
			if (m_NoDirectAccess)
			{
				return;
			}
			m_Context = new AlignDataEntities(m_Connection);
			m_CompiledProbeQuery = null;
		}

		/// <summary>
		/// Null parameters discard the whole context and the cached query. Otherwise one row is
		/// reloaded with store values winning; if no match exists it is created in m_Context, to
		/// be saved by Update.
		/// </summary>
		private void RefreshMasterRowFromDb(ProbeParameters parameters)
		{
			if(parameters == null)
			{
				RefreshContext();
			}
			else
			{
				ProbeRow row;
				// With createNewRowIfNeeded set, QueryProbes always assigns a row, so row is never
				// null here.
				QueryProbes(parameters, out row, true);
				// A row only added in memory has no store values to reload.
				if (row.EntityState != EntityState.Added)
				{
					lock(m_DatabaseConnection)
					{
						m_Context.Refresh(RefreshMode.StoreWins, row);
					}
				}
			}
		}

        /// <summary>
        /// Matches on id and model only and takes the first of possibly several entries, returning
        /// null when none exist; Count and First each run their own query.
        /// </summary>
        private SupportedProbe QuerySupportedProbes(ProbeParameters parameters)
        {
            lock (m_DatabaseConnection)
            {
                var probeRow = from a in m_Context.SupportedProbes
                               where a.ProbeID == parameters.ProbeId && a.ProbeModel == parameters.ProbeModel
                               select a;

                if (probeRow.Count() == 0)
                    return (null);

                return (probeRow.First());
            }
        }

		/// <summary>
		/// Builds by hand the expression for context.ProbeRows.Where(a =&gt; id, model, serial and
		/// port equal &amp;&amp; (Gain == -1 || a.Gain == Gain) &amp;&amp; (Impedance == -1 ||
		/// a.Impedance == Impedance)) and compiles it once. For example, Gain -1 with Impedance 50
		/// matches any gain at impedance 50. The parameters are read through GetField, so these
		/// members of ProbeParameters must stay fields.
		/// </summary>
		private Func<AlignDataEntities, ProbeParameters, IEnumerable<ProbeRow>> GetCompiledQuery()
		{
			if (m_CompiledProbeQuery == null)
			{
				ProbeCalFile cacheInstance = this;
				var contextExpr = Expression.Parameter(typeof(AlignDataEntities), "context");
				var parametersExpr = Expression.Parameter(typeof(ProbeParameters), "parameters");

				// Picks the two-argument Queryable.Where over Expression<Func<T, bool>>, leaving
				// out the overload with an index argument. Single throws unless exactly one method
				// matches.
				var whereMethod = typeof(Queryable).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
					.Single(m =>
						m.Name == "Where" &&
						m.IsGenericMethodDefinition == true &&
						m.IsStatic == true &&
						m.GetGenericArguments().Length == 1 &&
						m.GetParameters().Length == 2 &&
						m.ReturnType == typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]) &&
						m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new Type[]
						{
							typeof(IQueryable<>).MakeGenericType(m.GetGenericArguments()[0]), 
							typeof(Expression<>).MakeGenericType(
								typeof(Func<,>).MakeGenericType(m.GetGenericArguments()[0], typeof(bool)))
						})).MakeGenericMethod(typeof(ProbeRow));

				var paramA = Expression.Parameter(typeof(ProbeRow), "a");

				// Gain and Impedance are converted to double? to match the nullable columns, so a
				// row with a null gain matches only when the requested Gain is -1.
				cacheInstance.m_CompiledProbeQuery =
					CompiledQuery.Compile<AlignDataEntities, ProbeParameters, IEnumerable<ProbeRow>>(
						Expression.Lambda<Func<AlignDataEntities, ProbeParameters, IEnumerable<ProbeRow>>>(
							Expression.Call(null, whereMethod, new Expression[]
							{
								Expression.Property(contextExpr, typeof(AlignDataEntities).GetMethod("get_ProbeRows", new Type[] { })),
								Expression.Quote(
									Expression.Lambda<Func<ProbeRow, Boolean>>
										(
											Expression.AndAlso(
												Expression.AndAlso(
												    Expression.AndAlso(
												        Expression.AndAlso(
															Expression.AndAlso(
																Expression.Equal(Expression.Property(paramA, 
																	typeof(ProbeRow).GetMethod("get_ProbeID", new Type[] { })), 
																	Expression.Field(parametersExpr, typeof(ProbeParameters).GetField("ProbeId"))),
																Expression.Equal(Expression.Property(paramA, 
																	typeof(ProbeRow).GetMethod("get_ProbeModel", new Type[] { })),
																	Expression.Field(parametersExpr, typeof(ProbeParameters).GetField("ProbeModel")))),
														    Expression.Equal(Expression.Property(paramA, 
																typeof(ProbeRow).GetMethod("get_ProbeSerialNumber", new Type[] { })),
																Expression.Field(parametersExpr, typeof(ProbeParameters).GetField("ProbeSerialNumber")))),
													    Expression.Equal(Expression.Property(paramA, 
															typeof(ProbeRow).GetMethod("get_InputPort", new Type[] { })),
															Expression.Field(parametersExpr, typeof(ProbeParameters).GetField("InputPort")))),
												    Expression.Condition(Expression.NotEqual(Expression.Field(parametersExpr, 
													typeof(ProbeParameters).GetField("Gain")), Expression.Constant(-1.0)),
														Expression.Equal(Expression.Property(paramA, 
															typeof(ProbeRow).GetMethod("get_Gain", new Type[] { })),
															Expression.Convert(Expression.Field(parametersExpr, 
															typeof(ProbeParameters).GetField("Gain")), typeof(double?))), 
															Expression.Constant(true))),    
												Expression.Condition(Expression.NotEqual(Expression.Field(parametersExpr, 
													typeof(ProbeParameters).GetField("Impedance")), Expression.Constant(-1.0)),
													Expression.Equal(Expression.Property(paramA, 
														typeof(ProbeRow).GetMethod("get_Impedance", new Type[] { })),
														Expression.Convert(Expression.Field(parametersExpr, 
														typeof(ProbeParameters).GetField("Impedance")), typeof(double?))),
													Expression.Constant(true)))
											, new ParameterExpression[] { paramA })
									)
								}), contextExpr, parametersExpr));
			}

			return m_CompiledProbeQuery;
		}

		/// <summary>
		/// Returns true for a match found in the store or among rows only added to the context,
		/// whatever the flag's name suggests. When nothing matches, probeRow is a new blank row
		/// that is never null; with createNewRowIfNeeded it gets the key fields and is added to
		/// m_Context, even when a different context was passed in.
		/// </summary>
		private bool QueryProbes(ProbeParameters parameters, out ProbeRow probeRow, 
			bool createNewRowIfNeeded = false, AlignDataEntities context = null)
		{
			bool isFoundInDB = false;
			lock(m_DatabaseConnection)
			{
				if (context == null)
				{
					context = m_Context;
				}

				var results = GetCompiledQuery()(context, parameters);
				
				probeRow = null;
				// Takes the first result and stops, so the compiled query is enumerated only once.
				foreach(var item in results)
				{
					probeRow = item;
					isFoundInDB = true;
					break;
				}
				
				if(probeRow == null)
				{
					var query = from ObjectStateEntry x in context.ObjectStateManager.GetObjectStateEntries(EntityState.Added)
						select x.Entity into rows 
						where rows is ProbeRow select (ProbeRow)rows;
					var newRows = from rows in query
						where	rows.ProbeID == parameters.ProbeId && rows.ProbeModel == parameters.ProbeModel &&
						rows.ProbeSerialNumber == parameters.ProbeSerialNumber && rows.InputPort == parameters.InputPort &&
						(parameters.Gain == -1 ? true : rows.Gain == parameters.Gain) &&
						(parameters.Impedance == -1 ? true : rows.Impedance == parameters.Impedance)
						select rows;

					if(newRows.Count() != 0)
					{
						probeRow = newRows.First();
						isFoundInDB = true;
					}
					else
					{
						probeRow = new ProbeRow();
					}
				}

				if(!isFoundInDB && createNewRowIfNeeded)
				{
					probeRow.ProbeID = parameters.ProbeId;
					probeRow.ProbeModel = parameters.ProbeModel;
					probeRow.ProbeSerialNumber = parameters.ProbeSerialNumber;
					probeRow.InputPort = parameters.InputPort;
					m_Context.ProbeRows.AddObject(probeRow);
				}
			}

			return isFoundInDB;
		}

		/// <summary>
		/// Gathers the store matches and then the pending added rows that match. When both are
		/// empty, a blank row is added to the given context, which is m_Context by default, and
		/// returned alone with false.
		/// </summary>
		private bool QueryProbes(ProbeParameters parameters, out ProbeRow[] probeRow, AlignDataEntities context = null)
		{
			bool isFoundInDB = false;
			lock (m_DatabaseConnection)
			{
				if (context == null)
				{
					context = m_Context;
				}

				var results = GetCompiledQuery()(context, parameters);

				IEnumerable<ProbeRow> dbProbeRows = results.AsEnumerable();

				var query = from ObjectStateEntry x in context.ObjectStateManager.GetObjectStateEntries(EntityState.Added)
							select x.Entity into rows 
							where rows is ProbeRow select (ProbeRow)rows;
			    var newRows = from rows in query
						where	rows.ProbeID == parameters.ProbeId && rows.ProbeModel == parameters.ProbeModel &&
						rows.ProbeSerialNumber == parameters.ProbeSerialNumber && rows.InputPort == parameters.InputPort &&
						(parameters.Gain == -1 ? true : rows.Gain == parameters.Gain) &&
						(parameters.Impedance == -1 ? true : rows.Impedance == parameters.Impedance)
						select rows;

				// Store matches come first in the array and pending ones after; added rows are not
				// in the store yet, so the two sets cannot overlap.
				List<ProbeRow> newProbeRows = dbProbeRows.ToList();
				newProbeRows.AddRange(newRows);

				probeRow = newProbeRows.ToArray();

				if (probeRow != null && probeRow.Length > 0)
				{
					isFoundInDB = true;
				}
				else
				{
					var row = new ProbeRow();
					probeRow = new ProbeRow[] {row};
					context.ProbeRows.AddObject(row);
				}
			}

			return isFoundInDB;
		}

		/// <summary>
		/// Only id and model are set, which is all QuerySupportedProbes compares.
		/// </summary>
		private ProbeParameters BuildSupportedProbeParameters(int id, string model)
		{
			return new ProbeParameters() {ProbeId = id, ProbeModel = model};
		}
   	}
}
