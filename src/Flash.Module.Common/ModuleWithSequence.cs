/*
 * Adds sequence execution to ModuleBase. A sequence enum value is mapped to a SequenceCacheKey,
 * its ModuleSequence is loaded from the cache service, and the ModuleSequence is handed to the
 * subclass's abstract RunSequence with a fresh cancellation token. A ManualResetEvent tracks runs,
 * so WaitSequence blocks until the current run ends, and CancelSequence cancels the latest run's
 * token. Operations are recorded in a 300-entry in-memory log, which GetDebugInfos adds to the
 * base debug information. The public string overload parses the sequence name and faults the
 * module if the run throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Configuration;
using Flash.Configuration.Sequence;
using Flash.Module.Common.Debugging;
using Flash.Storages.Cache.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Module.Common
{
    public abstract class ModuleWithSequence<TSequenceType, TStateType> : ModuleBase<TStateType>, IModuleWithSequence
        where TSequenceType :struct
    {
        /// <summary>
        /// Timestamped operation log capped at 300 entries; when it is full, the oldest entry is
        /// dropped for each new one.
        /// </summary>
        private readonly LimitedSizeContainer<(DateTime, string)> _innerLogs;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Starts signalled, so WaitSequence returns at once when no sequence has run.
        /// </summary>
        private readonly ManualResetEvent _sequenceMre = new(true);
        /// <summary>
        /// Replaced on every run; only the latest run's source is kept.
        /// </summary>
        private CancellationTokenSource _sequenceCts;

        protected abstract void RunSequence(ModuleSequence moduleSequence, CancellationToken cancellationToken,
            SequenceOverrides overrides = null, string continueUntil = "");

        protected ModuleWithSequence(ModuleType moduleType, int id, ICSWLogger logger, ICacheService cacheService)
            : base(moduleType, id, logger)
        {
            _cacheService = cacheService;
            _innerLogs = new LimitedSizeContainer<(DateTime, string)>(300);
        }

        public override IReadOnlyList<ModuleDebugInfo> GetDebugInfos()
        {
            // Each entry becomes one line made of its long time string, " -- " and the message, in
            // insertion order; all lines form a single Operations entry placed after the base
            // entries.
            var logs = _innerLogs.GetAllItems().Select(x => x.Item1.ToLongTimeString() + " -- " + x.Item2);

            var mergedLogs = string.Join(Environment.NewLine, logs);
            var seqLog = new[]
                { new ModuleDebugInfo("Operations", Environment.NewLine + mergedLogs) };


            var baseDebugInfos = base.GetDebugInfos();

            return baseDebugInfos.Concat(seqLog).ToList();
        }

        /// <summary>
        /// For debug purpose only.
        /// </summary>
        protected void AddInnerLog(string message)
        {
            // The entry is also written to the console, prefixed with "SEQ: " and the runtime type
            // name.
            _innerLogs.Add((DateTime.Now, message));
            Console.WriteLine("SEQ: " + GetType().Name + " ::: " + message);
        }

        protected void CancelSequence()
        {
            AddInnerLog("Cancel sequence");
            _sequenceCts?.Cancel();
        }

        protected void HandleWaitSequence(SequenceWait sequenceWait, CancellationToken cancellationToken)
        {
            try
            {
                var period = sequenceWait.Period;

                // The wait ends early when the token is cancelled; an OperationCanceledException
                // is swallowed, so a cancelled wait simply returns.
                Task.Delay(TimeSpan.FromMilliseconds(period), cancellationToken).Wait(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected void LogSequence(Sequence sequence)
        {
            _logger.LogInfo($"Module, {Name}, SequenceRun : {sequence}");
        }

        protected void RunSequence(TSequenceType sequence, SequenceOverrides overrides = null,
            string continueUntil = "")
        {
            var moduleSequence = GetSequence(sequence);
            var sequenceName = moduleSequence.SequenceFileName;
            // A run still holding the previous source is cancelled before the new source replaces
            // it, so CancelSequence afterwards reaches only this run.
            _sequenceCts?.Cancel();
            _sequenceCts = new CancellationTokenSource();
            // Reset before running so that WaitSequence callers block until this run finishes.
            _sequenceMre.Reset();
            try
            {
                _logger.LogInfo($"Module, {Name}, SequenceRun : BEGIN {sequenceName} {(string.IsNullOrEmpty(continueUntil) ? "" : $"continueUntil={continueUntil}")}");
                AddInnerLog($"Seq. start: {sequenceName} :: sub. seq. count={moduleSequence.Sequences?.Length ?? 0}");

                StartDutyTimer();
                RunSequence(moduleSequence, _sequenceCts.Token, overrides, continueUntil);

                AddInnerLog("Seq. end: " + sequenceName);
                _logger.LogInfo($"Module, {Name}, SequenceRun : END {sequenceName} {(string.IsNullOrEmpty(continueUntil) ? "" : $"continueUntil={continueUntil}")}");
                _sequenceMre.Set();
            }
            catch (Exception ex)
            {
                AddInnerLog("Seq. exception: " + sequenceName + " -- Ex. Message: " + ex.Message);
                _logger.LogException("SequenceRun : ERROR, exception caught while executing sequence " + sequenceName,
                    ex);
                // Set on the failure path as well, so waiters are released before the exception is
                // rethrown.
                _sequenceMre.Set();
                throw;
            }
            finally
            {
                // Runs whether the sequence succeeded or threw, so every started duty timer is
                // stopped.
                StopDutyTimer();
            }
        }

        protected virtual void StartDutyTimer()
        {
        }

        protected virtual void StopDutyTimer()
        {
        }

        protected void WaitSequence()
        {
            AddInnerLog("Wait sequence");
            _sequenceMre.WaitOne();
        }

        protected ModuleSequence GetSequence(TSequenceType key)
        {
            var sequenceCacheKey = MapToSequenceCacheKey(key);
            return _cacheService.GetSequenceCacheItem<ModuleSequence>(sequenceCacheKey);
        }

        public void RunSequence(string sequenceName)
        {
            // This overload of Enum.TryParse is case-sensitive and also accepts numeric strings,
            // so "0" parses even when no name is given.
            var success = Enum.TryParse<TSequenceType>(sequenceName, out var sequence);
            if (!success)
            {
                throw new NotSupportedException(
                    $"{sequenceName} is not a known/supported sequence for this module ({Name})");
            }

            try
            {
                RunSequence(sequence, null, "");
            }
            catch
            {
                // Any exception from the run faults the module with ExceptionInSequence before it
                // is rethrown; an unknown name throws earlier and does not fault the module.
                SetFault(ServiceResponseCode.ExceptionInSequence);
                throw;
            }
        }

        private SequenceCacheKey MapToSequenceCacheKey(TSequenceType sequence)
        {
            // Only RailLeft puts the ID in the key; for example, RailLeft with ID 1 and sequence X
            // gives "RailLeftSequences1X", while other types give "<Type>Sequences<Sequence>".
            var baseModuleFormat = $"{ModuleType}Sequences{ID}{sequence}";
            var singleInstanceModuleFormat = $"{ModuleType}Sequences{sequence}";
            var sequenceCacheKey = ModuleType == ModuleType.RailLeft ? baseModuleFormat : singleInstanceModuleFormat;

            // The composed text must name a SequenceCacheKey member; otherwise an
            // ArgumentException is thrown.
            if (Enum.TryParse<SequenceCacheKey>(sequenceCacheKey, out var validSequenceCacheKey))
            {
                return validSequenceCacheKey;
            }

            throw new ArgumentException(
                $"Fail to parse {sequenceCacheKey} to {typeof(SequenceCacheKey)}");
        }
    }
}
