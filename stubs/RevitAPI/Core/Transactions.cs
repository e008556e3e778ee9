// Stand-in for the Revit API (not Revit's code): transactions with snapshot rollback, and the
// failure messages that a commit hands to a failures preprocessor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        /// <summary>
        /// ClearAfterRollback is stored but has no effect in this stub; in Revit it clears the
        /// failures of a rolled-back transaction so they are not reported.
        /// </summary>
        internal bool ClearAfterRollback;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) { ClearAfterRollback = v; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
    }

    /// <summary>A failure posted while the document was changed (a warning, or an error).</summary>
    public partial class FailureMessage
    {
        internal FailureSeverity Severity;
        internal string Text;
        internal List<ElementId> Ids = new List<ElementId>();
        /// <summary>The resolution: what ResolveFailure does (null when the failure has none).</summary>
        [NonSerialized] internal Action<Document> Resolution;
        public FailureMessage(FailureSeverity severity, string text, IEnumerable<ElementId> ids, Action<Document> resolution = null)
        { Severity = severity; Text = text; Ids = ids?.ToList() ?? new List<ElementId>(); Resolution = resolution; }
    }

    public partial class Document
    {
        /// <summary>Posts a failure, processed at the commit of the open transaction.</summary>
        internal void PostFailure(FailureMessage m) => PendingFailures.Add(m);
    }

    public partial class FailureMessageAccessor
    {
        internal readonly FailureMessage Message;
        internal FailureMessageAccessor(FailureMessage m) { Message = m; }
        public FailureSeverity GetSeverity() => Message.Severity;
        public string GetDescriptionText() => Message.Text;
        public ICollection<ElementId> GetFailingElementIds() => Message.Ids.ToList();
        public bool HasResolutions() => Message.Resolution != null;
    }

    public partial class FailuresAccessor
    {
        private readonly Document _doc;
        internal FailuresAccessor(Document doc) { _doc = doc; }
        public Document GetDocument() => _doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => _doc.PendingFailures.Select(m => new FailureMessageAccessor(m)).ToList();
        public void DeleteWarning(FailureMessageAccessor m)
        {
            if (m.Message.Severity != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            _doc.PendingFailures.Remove(m.Message);
        }
        public void DeleteAllWarnings() => _doc.PendingFailures.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor m)
        {
            if (m.Message.Resolution == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
            m.Message.Resolution(_doc);
            _doc.PendingFailures.Remove(m.Message);
        }
        public void DeleteElements(IList<ElementId> ids)
        {
            foreach (var id in ids) if (_doc.GetElement(id) != null) _doc.Delete(id);
            var gone = new HashSet<long>(ids.Select(i => i.Value));
            _doc.PendingFailures.RemoveAll(m => m.Ids.Count > 0 && m.Ids.All(i => gone.Contains(i.Value) || _doc.GetElement(i) == null));
        }
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private readonly string _name;
        private JsonNode _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _doc = document; _name = name; }

        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        /// <summary>
        /// Any name is accepted here, the empty one included; Revit refuses to start a transaction
        /// that has no valid name.
        /// </summary>
        public TransactionStatus Start()
        {
            if (_doc.ActiveTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in this document.");
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            _snapshot = _doc.Snapshot();
            _doc.PendingFailures.Clear();
            _doc.ActiveTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            if (_doc.ActiveSubTransactions.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open.");
            if (!_doc.ProcessFailures(_options.Preprocessor)) return RollBack();
            _doc.ActiveTransaction = null;
            _snapshot = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            _doc.ActiveSubTransactions.Clear();
            _doc.Restore(_snapshot);
            _doc.PendingFailures.Clear();
            _doc.ActiveTransaction = null;
            _snapshot = null;
            return _status = TransactionStatus.RolledBack;
        }

        private void RequireStarted()
        {
            if (_status != TransactionStatus.Started || _doc.ActiveTransaction != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.ActiveTransaction == this) RollBack();
        }
    }

    public partial class Document
    {
        /// <summary>
        /// Runs the preprocessor over the posted failures, as often as it asks to proceed; warnings
        /// left over are dropped, errors left over make the commit roll back. True when it commits.
        /// </summary>
        internal bool ProcessFailures(IFailuresPreprocessor pre)
        {
            for (int round = 0; round < 10 && PendingFailures.Count > 0; round++)
            {
                if (pre == null) break;
                var result = pre.PreprocessFailures(new FailuresAccessor(this));
                if (result == FailureProcessingResult.ProceedWithRollBack) return false;
                if (result != FailureProcessingResult.ProceedWithCommit) break;
            }
            // Leftover warnings are dropped silently here and leftover errors roll back; in Revit
            // they go on to its default failure handling, which reports them to the user.
            PendingFailures.RemoveAll(m => m.Severity == FailureSeverity.Warning);
            var errors = PendingFailures.Count > 0;
            PendingFailures.Clear();
            return !errors;
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private JsonNode _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _doc = document; }
        public TransactionStatus GetStatus() => _status;

        /// <summary>
        /// The status is not checked before starting, unlike Revit, which throws when a
        /// sub-transaction that was already started is started again.
        /// </summary>
        public TransactionStatus Start()
        {
            if (_doc.ActiveTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _snapshot = _doc.Snapshot();
            _doc.ActiveSubTransactions.Add(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            var outer = _doc.ActiveTransaction;
            var subs = _doc.ActiveSubTransactions.ToList();
            var failures = _doc.PendingFailures;
            _doc.Restore(_snapshot);
            _doc.ActiveTransaction = outer;
            _doc.ActiveSubTransactions = subs;
            _doc.PendingFailures = failures;
            return _status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (_status != TransactionStatus.Started || _doc.ActiveSubTransactions.LastOrDefault() != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not the open one.");
            _doc.ActiveSubTransactions.Remove(this);
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.ActiveSubTransactions.Contains(this)) RollBack();
        }
    }
}
