/*
 * Builds LorveTraClient instances that share the logger factory and event aggregator injected at
 * construction, while each client gets the auth service passed to Create.
 */
using Microsoft.Extensions.Logging;
using Prism.Events;
using TaldaTra.Logic.Interfaces;
using TaldaTra.LorveTra;

public class LorveTraClientFactory : ILorveTraClientFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IEventAggregator _eventAggregator;

    public LorveTraClientFactory(ILoggerFactory loggerFactory, IEventAggregator eventAggregator)
    {
        _loggerFactory = loggerFactory;
        _eventAggregator = eventAggregator;
    }

    public ILorveTraClient Create(IAuthService authService)
    {
        return new LorveTraClient(_loggerFactory, _eventAggregator, authService);
    }
}
