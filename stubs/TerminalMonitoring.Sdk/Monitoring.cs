// Stand-in for the maker's monitoring SDK (TerminalMonitoring.Sdk): accepted diagnostic items are recorded; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using TerminalMonitoring.Sdk.Interfaces;
using TerminalMonitoring.Sdk.Models;

namespace TerminalMonitoring.Sdk.Models
{
    public class DiagnosticItem
    {
        public Guid Id { get; set; }
        public Guid TerminalId { get; set; }
        public string ComponentKey { get; set; }
        public string DiagnosticKey { get; set; }
        public bool Success { get; set; }
        public string Description { get; set; }
        public DateTimeOffset ExecutionTime { get; set; }
    }
}

namespace TerminalMonitoring.Sdk.Interfaces
{
    public interface IDiagnosticItemProcessingService
    {
        void AcceptModel(DiagnosticItem item);
    }
}

namespace TerminalMonitoring.Sdk
{
    public sealed class DiagnosticItemProcessingService : IDiagnosticItemProcessingService
    {
        public List<DiagnosticItem> Items { get; } = new List<DiagnosticItem>();

        public void AcceptModel(DiagnosticItem item)
        {
            lock (Items)
                Items.Add(item);
        }
    }
}
