// Stand-in for Unity.Services.CloudCode (Unity Services are not available here): calls go to local stand-ins of the game's scripts, never to a server; they fail while the device has no network.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace Unity.Services.CloudCode
{
    public interface ICloudCodeService
    {
        Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null);
    }

    public static class CloudCodeService
    {
        public static ICloudCodeService Instance { get; } = new LocalCloudCode();

        sealed class LocalCloudCode : ICloudCodeService
        {
            public Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null)
            {
                try
                {
                    if (UnityEngine.Application.internetReachability == UnityEngine.NetworkReachability.NotReachable)
                        throw new RequestFailedException(0, "Cloud Code: no internet connection");
                    if (!AuthenticationService.Instance.IsSignedIn)
                        throw new RequestFailedException(401, "Cloud Code: the player is not signed in");
                    // Only the game's own script name resolves here; any other gets an error,
                    // where the real service would run whatever script the project has deployed.
                    if (function != BelvavioScript.Name)
                        throw new RequestFailedException(404, "Cloud Code: no script named '" + function + "'");
                    string json = BelvavioScript.Run(args ?? new Dictionary<string, object>());
                    object result = typeof(TResult) == typeof(string) ? json : JsonConvert.DeserializeObject<TResult>(json);
                    return Task.FromResult((TResult)result);
                }
                catch (Exception e)
                {
                    return Task.FromException<TResult>(e);
                }
            }
        }
    }
}
