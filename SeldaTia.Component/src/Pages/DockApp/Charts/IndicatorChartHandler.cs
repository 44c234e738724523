/*
 * Answers a JavaScript chart through JSInvokable methods: it resolves a symbol or an arithmetic
 * expression of instruments, searches instruments, and returns price buckets for a time range.
 * ResolveSymbol or Subscribe fills the shared _configs list that GetData then requests history
 * for, so resolution must come first. GetData tracks the bucket size and a run of empty responses,
 * and passes the newest buckets to AddUpdateBucket, which caches one bucket per identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrafen.Analytics.PriceEngines;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Interfaces;
using Microsoft.JSInterop;

namespace SeldaTia.Component.Pages.DockApp.Charts
{
	public class IndicatorChartHandler
	{
		/// <summary>
		/// Split characters shared by ResolveSymbol and GetLastSearch; '-' is not among them.
		/// </summary>
		private static char[] _cOperators = new char[] { '+', '/', '*', '^', '(', ')' };
		private IHistoryEngine _historyEngine;
		private IInstrumentEngine _instrumentEngine;
		private List<InstrumentConfig> _configs;
		private int failCount;
		/// <summary>
		/// Latest bucket per identifier, merged into across calls; it fits only one bucket size, so
		/// GetData clears it when the size changes.
		/// </summary>
		private readonly Dictionary<string, Bucket> oldBuckets;
		public IndicatorChartHandler(IHistoryEngine historyEngine, IInstrumentEngine instrument, List<InstrumentConfig> configs)
		{
			_historyEngine = historyEngine;
			_instrumentEngine = instrument;
			_configs = configs;
			oldBuckets = new Dictionary<string, Bucket>();
		}

		public string CurrentExpression { get; set; }
		private int _currentBucket;

		[JSInvokable]
		public async Task<Dictionary<string, List<Bucket>>?> GetData(string[] symbols, long from, long to, string resolution)
		{
			// Bucket size in seconds: "15" gives 15*60 = 900, "1D" gives 86400, and a bare "D"
			// leaves an empty string that fails to parse and keeps 86400.
			var bucketReso = 60;
			if (resolution.EndsWith("D"))
			{
				resolution = resolution.Replace("D", "");
				bucketReso = 24 * 60 * 60;
			}
			if (int.TryParse(resolution, out int resoNum))
			{
				bucketReso = bucketReso * resoNum;
			}
			if (_currentBucket != bucketReso)
			{
				oldBuckets.Clear();
			}
			_currentBucket=bucketReso;

			var start = DateTimeOffset.FromUnixTimeSeconds(from);
			var end = DateTimeOffset.FromUnixTimeSeconds(to);

			var req = new HistoryRequest
			{
				Start = start.DateTime,
				End = end.DateTime,
				Bucket = bucketReso,
				Configs = [.. _configs]
			};
			var resp = await _historyEngine.GetPriceBuckets(req);

			if (!resp.Success) return null;
			var data = resp.Data.Where(x => x.DateTime >= start.DateTime && x.DateTime <= end.DateTime).OrderBy(c => c.DateTime).ToList();
			if (data.Count > 0) 
			{ 
				failCount = 0; 
			}
			else
				failCount++;

			// Gives up once consecutive empty responses span more than 15 hours of buckets:
			// 60-second buckets need 960 empty calls (960*60/3600 = 16), while daily buckets stop
			// on the first empty one.
			if((failCount * bucketReso) / 3600 > 15)
				return null;

			if (symbols.Length == 0)
				return new Dictionary<string, List<Bucket>>();

			if (symbols.Length == 1)
			{
				// Only the newest bucket goes to the cache, and only when more than one came back.
				if (data.Count >1)
					AddUpdateBucket([data[data.Count - 1]]);
				return new Dictionary<string, List<Bucket>> { [symbols[0]] = data };
			}

			// For several symbols the result is MatrixTable's Columns, and its last row goes to
			// the cache.
			var engine = new MatrixTable(data);
			if (engine.Rows.Count > 0) { 
				AddUpdateBucket(engine.Rows[engine.Rows.Count - 1]);

			}

			return engine.Columns;
		}


		[JSInvokable]
		public async Task<object[]> SearchSymbol(string data)
		{
			if (string.IsNullOrWhiteSpace(data) || data.Length < 3)
				return [];

			data = GetLastSearch(data);

			var resp = await _instrumentEngine.SearchInstrument(data);
			if (!resp.Success) return [];
			var lst = new List<object>();
			foreach (var item in resp.Data)
			{
				var r = new
				{
					symbol = item.Identifier,
					ticker = item.Symbol,
					full_name = item.Symbol,
					description = item.SymbolSourceMarket,
					exchange = item.SourceName,
					type = "expression",
				};
				lst.Add(r);
			}
			return [.. lst];
		}


		[JSInvokable]
		public async void Subscribe(string[] identifers)
		{
			// Clears before the await, so _configs stays empty until the response arrives.
			_configs.Clear();
			var resp = await _instrumentEngine.GetSelectedConfigs(identifers);
			if (resp.Success)
			{
				_configs.AddRange(resp.Data);
			}
		}
		         
		[JSInvokable]
		public void Unsubscribe(string identifer)
		{
		}

		[JSInvokable]
		public async Task<object?> ResolveSymbol(string data)
		{
			CurrentExpression = data;
			_configs.Clear();
			failCount = 0;
			// Operands of the expression, e.g. "A/(B+C)" yields A, B and C.
			var ids = data.Split(_cOperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			var resp = await _instrumentEngine.GetSelectedConfigs(ids);
			if (resp.Success)
			{
				_configs.AddRange(resp.Data);
			}

			if (_configs.Count == 0)
				return null;

			if (_configs.Count == 1)
			{
				return new { 
					name = _configs[0].Identifier, 
					ticker = _configs[0].Symbol, 
					full_name = _configs[0].Symbol, 
					description = _configs[0].Symbol, 
					exchange = _configs[0].SourceName, 
					type = "Instrument" 
				};
			}

			var identifer = data;

			// Builds two spellings: name with each symbol replaced by its identifier, and ticker
			// and descriptions with identifiers replaced by symbols.
			foreach (var item in _configs)
			{
				identifer = identifer.Replace(item.Symbol, item.Identifier);
				data = data.Replace(item.Identifier, item.Symbol);
			}

			return new
			{ 
				name = identifer,
				ticker = data,
				full_name = data,
				description = data,
				exchange = _configs[0].SourceName,
				type = "Expression",
			};
		}
		/// <summary>
		/// Picks the term being typed: the last operand, then the part after the last " - ", e.g.
		/// "A + Foo - Bar" gives "Bar".
		/// </summary>
		public static string GetLastSearch(string searchString)
		{
			return (searchString.Split(_cOperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "")
				.Split([" - "], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault()?
				.Replace("(", "").Replace(")", "") ?? "";
		}

		internal List<Bucket> AddUpdateBucket(Bucket[] buckets)
		{
			// Buckets of one minute or less skip the cache and are returned as given.
			if (_currentBucket <= 60)
				return [.. buckets];

			var lst = new List<Bucket>();
			foreach ( var item in buckets)
			{
				if (!oldBuckets.TryGetValue(item.Identifier, out var oldItem))
				{
					oldBuckets[item.Identifier] = item;
					lst.Add(item);
				}
				else
				{
					// A later bucket for a known identifier is merged into the cached one, which
					// is what gets returned.
					BucketEngine.Merge(_currentBucket, oldItem, item);
					lst.Add(oldItem);
				}
			}
			return lst;
		}
		/// <summary>
		/// Drops cached buckets so the next call starts a fresh cache.
		/// </summary>
		internal void Reset()
		{
			oldBuckets.Clear();
		}
	}
}
