// Stand-in for MAUI's permission request (Microsoft.Maui.Essentials, whose served package only
// throws away from a phone): the request is granted.
namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus
    {
        Denied,
        Granted,
    }

    public static class Permissions
    {
        public class LocationWhenInUse
        {
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}
