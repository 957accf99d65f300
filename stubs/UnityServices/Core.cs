// Stand-in for Unity.Services.Core (Unity Services are not available here): initializing only marks the services ready.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        /// <summary>
        /// Only flips the state; Unity's version also initializes the registered services.
        /// </summary>
        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        // A new play session starts uninitialized, as a new process of the player would.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void NewSession() => State = ServicesInitializationState.Uninitialized;
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }
}
