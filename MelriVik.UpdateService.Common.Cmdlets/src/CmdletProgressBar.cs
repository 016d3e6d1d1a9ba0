/*
 * Adapts a PowerShell ProgressRecord to the downloader's IProgressBar interface. Activity, Status
 * and Percent read and write straight through to the one shared record. Show, Update and Remove
 * hand that same record to callbacks supplied by the caller, which decide how it is written.
 * Indeterminate and Error are only stored, and every method finishes synchronously.
 */
using System;
using System.Management.Automation;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.UpdateService.Common.Cmdlets
{
    public class CmdletProgressBar: IProgressBar
    {
        private readonly Action<ProgressRecord> _update;
        private readonly Action<ProgressRecord> _remove;

        public ProgressRecord ProgressRecord { get; }

        /// <summary>
        /// Either callback may be null, and the matching method then does nothing except return a
        /// completed task.
        /// </summary>
        public CmdletProgressBar(ProgressRecord progressRecord, Action<ProgressRecord> update, Action<ProgressRecord> remove)
        {
            ProgressRecord = progressRecord;
            this._update = update;
            this._remove = remove;
        }

        public string Activity
        {
            get => ProgressRecord.Activity;
            set => ProgressRecord.Activity = value;
        }

        public string Status
        {
            get => ProgressRecord.StatusDescription;
            set => ProgressRecord.StatusDescription = value;
        }

        public int Percent
        {
            get => ProgressRecord.PercentComplete;
            set => ProgressRecord.PercentComplete = value;
        }

        public bool Indeterminate { get; set; }
        public bool Error { get; set; }

        public Task Show()
        {
            _update?.Invoke(ProgressRecord);
            return Task.CompletedTask;
        }

        public Task Update()
        {
            _update?.Invoke(ProgressRecord);
            return Task.FromResult(0);
        }

        public Task Remove()
        {
            _remove?.Invoke(ProgressRecord);
            return Task.FromResult(0);
        }
    }
}
