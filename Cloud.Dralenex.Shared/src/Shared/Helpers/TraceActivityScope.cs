using NLog;
using NanoidDotNet;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using static System.Environment;

namespace Cloud.Dralenex.Shared.Shared.Helpers
{
	/// <summary>
	/// Represents a scope for tracking trace activity with checkpoints and logging execution details.
	/// </summary>
	/// <remarks>The TraceActivityScope class is useful for diagnosing and profiling code execution by
	/// recording checkpoints and automatically logging execution time and events within its scope. It implements the
	/// IDisposable pattern, allowing it to be used with a using statement for automatic disposal and log
	/// emission.</remarks>
	public class TraceActivityScope : IDisposable
	{
		public TraceActivityScope(
			string label,
			LogLevel? level = default,
			int writeLogThresholdMs = int.MaxValue,
			string? scopeKey = default,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			// The random six-character suffix makes each scope's logger name unique, so concurrent
			// scopes with the same label can be told apart in the log.
			_label = label + " " + Nanoid.Generate(size: 6);
			_logger = LogManager.GetLogger(_label);
			_stopwatch = Stopwatch.StartNew();
			_level = level ?? LogLevel.Debug;
			_writeLogThresholdMs = writeLogThresholdMs;

			// The constructor records the first checkpoint, so the queue is non-empty unless Clear
			// is called before disposal.
			AddCheckpoint($"Invoked in {sourceFilePath.LastSegment('\\', '/')}@{sourceLineNumber}");
		}

		public void AddCheckpoint(
			string message,
			bool withTrace = false,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "",
			[CallerLineNumber] int sourceLineNumber = 0)
		{
			var newElapsedMilliseconds = _stopwatch.ElapsedMilliseconds;
			var checkpoint = new TraceCheckpoint(
				message,
				newElapsedMilliseconds,
				newElapsedMilliseconds - _previousEventAtMilliseconds,
				memberName,
				sourceFilePath,
				sourceLineNumber);

			// Log the message with the information
			_checkpoints.Enqueue(checkpoint);
			if (withTrace)
			{
				_logger.Trace(checkpoint.Message + $"@{checkpoint.ElapsedMilliseconds:#,##0}, {checkpoint.ElapsedMillisecondsSincePrevious:#,##0} elapsed");
			}

			// Updated after the enqueue and is not synchronized, so checkpoints added from several
			// threads at once can get inaccurate deltas.
			_previousEventAtMilliseconds = newElapsedMilliseconds;
		}

		public void Clear() => _checkpoints.Clear();

		protected virtual void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				if (disposing)
				{
					// A scope whose checkpoints were emptied by Clear adds no "Finished" entry and
					// writes nothing, even if it ran past the threshold.
					if (!_checkpoints.IsEmpty)
					{
						AddCheckpoint("Finished");
						// Strict greater-than against the threshold, so the default of
						// int.MaxValue effectively never logs unless a caller passes a smaller
						// threshold.
						if (_stopwatch.ElapsedMilliseconds > _writeLogThresholdMs)
						{
#pragma warning disable IDE0071 // Simplify interpolation
							// Log the messages
							_logger.Log(_level, string.Join(
								NewLine,
								_checkpoints.Select(o => o.ToString())) ?? "");
#pragma warning restore IDE0071 // Simplify interpolation
						}
						_checkpoints.Clear();
					}
				}
				// Set even when disposing is false, so a second Dispose call never logs twice.
				_isDisposed = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put logic in the Dispose(bool disposing) method above
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		private readonly Logger _logger;
		private long _previousEventAtMilliseconds;
		private bool _isDisposed;
		private readonly string _label;
		private readonly Stopwatch _stopwatch;
		private readonly ConcurrentQueue<TraceCheckpoint> _checkpoints = new();
		private readonly LogLevel _level;
		private readonly int _writeLogThresholdMs;
	}


	internal class TraceCheckpoint(
		string message,
		long elapsedMilliseconds = 0,
		long elapsedMillisecondsSincePrevious = 0,
		string memberName = "",
		string sourceFilePath = "",
		int sourceLineNumber = 0)
	{

		public string Message { get; set; } = message;
		public long ElapsedMilliseconds { get; set; } = elapsedMilliseconds;
		public long ElapsedMillisecondsSincePrevious { get; set; } = elapsedMillisecondsSincePrevious;
		public string MemberName { get; set; } = memberName;
		/// <summary>
		/// Only the file name is kept, splitting on either path separator.
		/// </summary>
		public string SourceFilePath { get; set; } = sourceFilePath.LastSegment('\\', '/');
		public int SourceLineNumber { get; set; } = sourceLineNumber;

		public override string ToString() => $"\"{Message}\" => {ElapsedMilliseconds:#,##0} / {ElapsedMillisecondsSincePrevious:#,##0} ({SourceFilePath}@{SourceLineNumber})";
	}
}
