/*
 * Gives a read-only view of a login to a named third-party service: user identity, avatar path and
 * connection status.
 */
namespace Core.ThirdPartyAPI
{
    internal interface IThirdPartyAPILoginManager
    {
        string ApiName { get; }

        string Id { get; }

        string DisplayName { get; }

        string Email { get; }

        string AvatarPath { get; }

        bool IsConnected { get; }
    }
}
