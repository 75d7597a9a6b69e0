using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Allavan.WebManagement.Core
{
    /// <summary>
    /// Immutable result of a system health check pass.
    /// </summary>
    public sealed class SystemHealthReport
    {
        internal SystemHealthReport(DateTime checkedUtc, IList<SystemHealthIssue> issues)
        {
            this.CheckedUtc = checkedUtc;
            this.Issues = new ReadOnlyCollection<SystemHealthIssue>(
                new List<SystemHealthIssue>(issues ?? new SystemHealthIssue[0]));
        }

        /// <summary>UTC time the check pass was performed.</summary>
        public DateTime CheckedUtc { get; private set; }

        /// <summary>Every issue found. Empty when healthy.</summary>
        public IList<SystemHealthIssue> Issues { get; private set; }

        /// <summary>True when no issues were found.</summary>
        public bool IsHealthy
        {
            get { return this.Issues.Count == 0; }
        }

        /// <summary>Number of issues with <see cref="SystemHealthSeverity.Error"/>.</summary>
        public int ErrorCount
        {
            get
            {
                int errors = 0;
                foreach (SystemHealthIssue issue in this.Issues)
                {
                    if (issue.Severity == SystemHealthSeverity.Error) { errors++; }
                }
                return errors;
            }
        }

        /// <summary>Number of issues that are not errors.</summary>
        public int WarningCount
        {
            get { return this.Issues.Count - this.ErrorCount; }
        }
    }
}
