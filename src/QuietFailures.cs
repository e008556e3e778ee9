/*
 * Runs as a Revit failures preprocessor during a transaction commit. Warnings are logged once and
 * deleted. Errors are logged, then resolved with their current resolution; if none exists, their
 * failing elements are deleted. Log lines go into a list owned by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Qualeza.RevitAddin;

internal sealed class QuietFailures : IFailuresPreprocessor
{
    private readonly List<string> _log;

    public QuietFailures(List<string> log)
    {
        _log = log;
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
    {
        bool handledError = false;
        foreach (FailureMessageAccessor message in fa.GetFailureMessages())
        {
            if (message.GetSeverity() == FailureSeverity.Warning)
            {
                string ids = string.Join(",", message.GetFailingElementIds().Select(i => i.Value));
                string line = "  Revit cảnh báo: " + message.GetDescriptionText() + " [" + ids + "]";
                // Identical warning lines are logged only once; error lines are not deduplicated.
                if (!_log.Contains(line))
                    _log.Add(line);
                fa.DeleteWarning(message);
            }
            else
            {
                _log.Add("  Revit báo lỗi: " + message.GetDescriptionText());
                if (message.HasResolutions())
                {
                    fa.ResolveFailure(message);
                    handledError = true;
                }
                else if (message.GetFailingElementIds().Count > 0)
                {
                    fa.DeleteElements(message.GetFailingElementIds().ToList());
                    handledError = true;
                }
            }
        }
        // ProceedWithCommit tells Revit to retry the commit after a resolution or deletion;
        // otherwise Continue is returned.
        return handledError ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
    }
}
