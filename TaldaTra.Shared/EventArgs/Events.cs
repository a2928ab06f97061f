/*
 * Declares the Prism event types that parts of the app publish and subscribe to through the event
 * aggregator, along with the immutable payload classes some of them carry. Events that derive from
 * the non-generic PubSubEvent are bare signals with no data, while the generic ones pass the
 * published value to each subscriber. None of these classes holds state of its own. What matters
 * is which type is published and which payload goes with it.
 */
using Prism.Events;
using System;

namespace TaldaTra.Shared.EventArgs;

public class SignIn : PubSubEvent
{
    public SignIn()
    {
    }
}

public class Update : PubSubEvent
{

    public Update()
    {
    }
}

public class RefreshDevices : PubSubEvent
{

    public RefreshDevices()
    {
    }
}

public class NewVersionUpdate : PubSubEvent
{

    public NewVersionUpdate()
    {
    }
}

public class ScheduledUpdateDue : PubSubEvent
{

    public ScheduledUpdateDue()
    {
    }
}

public class SignOut : PubSubEvent
{

    public SignOut()
    {
    }
}
public class UpdateTokenCookies : PubSubEvent
{

    public UpdateTokenCookies()
    {
    }
}

/// <summary>
/// The payload is an unnamed (string, bool) tuple, so publishers and subscribers must agree on the
/// order of its elements.
/// </summary>
public class StatusChanged : PubSubEvent<(string, bool)>
{

    public StatusChanged()
    {
    }
}

public class ErrorEvent : PubSubEvent<ErrorEventViewData>
{
    public ErrorEvent()
    {
    }
}

public class ErrorEventViewData
{
    /// <summary>
    /// Error defaults to an empty string, so leaving it out never makes Error null.
    /// </summary>
    public ErrorEventViewData(bool isError, string error = "")
    {
        IsError = isError;
        Error = error;
    }

    public bool IsError { get; }
    public string Error { get; }
}

public class ChangeScaleView : PubSubEvent<ChangeScaleViewData>
{
    public ChangeScaleView()
    {

    }
}

public class ChangeScaleViewData : PubSubEvent<object>
{
    public ChangeScaleViewData(double scaleView)
    {
        ScaleView = scaleView;
    }

    public double ScaleView { get; }

}
/// <summary>
/// Carries the request's method, host and path, plus a failure phase and an error type, all as
/// strings set once through the constructor.
/// </summary>
public sealed class AuthenticationRecoveryFailedEventData
{
    public AuthenticationRecoveryFailedEventData(
        string failurePhase,
        string httpMethod,
        string requestHost,
        string requestPath,
        string errorType)
    {
        FailurePhase = failurePhase;
        HttpMethod = httpMethod;
        RequestHost = requestHost;
        RequestPath = requestPath;
        ErrorType = errorType;
    }

    public string FailurePhase { get; }
    public string HttpMethod { get; }
    public string RequestHost { get; }
    public string RequestPath { get; }
    public string ErrorType { get; }
}

public class AuthenticationRecoveryFailed : PubSubEvent<AuthenticationRecoveryFailedEventData>
{
    public AuthenticationRecoveryFailed()
    {
    }
}

public sealed class HwaCheckInStateChanged : PubSubEvent { }

public class TokenAvailable : PubSubEvent<string>
{

    public TokenAvailable()
    {
    }
}

public class ScanStarted : PubSubEvent
{

    public ScanStarted()
    {
    }
}

public class ScanStopped : PubSubEvent
{

    public ScanStopped()
    {
    }
}

public class InstanceSelected : PubSubEvent<string>
{

    public InstanceSelected()
    {
    }
}

public class InstanceSet : PubSubEvent<string>
{
    public InstanceSet()
    {
    }
}

public class UpdateWindowTitle : PubSubEvent<string>
{
    public UpdateWindowTitle()
    {

    }
}

/// <summary>
/// Prism looks events up by their closed type, so SelectedStoreChanged&lt;int&gt; and
/// SelectedStoreChanged&lt;string&gt; are separate channels, and a publisher and its subscribers
/// must use the same T.
/// </summary>
public class SelectedStoreChanged<T> : PubSubEvent<T>
{
    public SelectedStoreChanged()
    {

    }
}
