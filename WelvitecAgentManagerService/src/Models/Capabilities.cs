/*
 * A single flag stating whether Welvitec Workplace support is offered.
 */
namespace Welvitec.AgentManager.Service.Models
{
    public class Capabilities
    {
        public bool OffersWelvitecWorkplaceSupport { get; set; }
    }
}
