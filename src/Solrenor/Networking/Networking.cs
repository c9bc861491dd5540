// DiscoveryHelper names this namespace; nothing in it is used.
namespace Solrenor.Networking
{
}
