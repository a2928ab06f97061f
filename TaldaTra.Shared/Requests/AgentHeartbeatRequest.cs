/*
 * Payload naming the agent and its version for a heartbeat request.
 */
namespace TaldaTra.Shared.Requests
{
    public class AgentHeartbeatRequest
    {
        public string AgentName { get; set; }
        public string AgentVersion { get; set; }
    }
}
