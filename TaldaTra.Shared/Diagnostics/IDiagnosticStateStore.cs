/*
 * Storage for run state: Initialize claims it and returns the prior run, and Save persists.
 */
using System;
using System.Text.Json;
namespace TaldaTra.Shared.Diagnostics;
internal interface IDiagnosticStateStore
{
    bool Initialize(DiagnosticRunState current, out DiagnosticRunState? previous, Func<bool> mayClaim);
    bool Save(DiagnosticRunState current);
}
