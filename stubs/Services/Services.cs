// Stand-ins for Unity's online services, written for this project: initialisation, anonymous
// sign-in, lobbies and relay allocations. Lobbies and join codes are files in one folder that
// every process on this machine sees (SPACEVOX_SERVICES moves it); a relay allocation is a free
// port on this machine's loopback. Calls finish at once, on the caller's thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized,
    }

    public class InitializationOptions
    {
        internal string Profile { get; private set; } = "default";

        /// <summary>Each profile signs in as its own player.</summary>
        public InitializationOptions SetProfile(string profile)
        {
            Profile = profile;
            return this;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static string Profile { get; private set; } = "default";

        /// <summary>Entering play starts the services afresh, as a new process would.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            State = ServicesInitializationState.Uninitialized;
            Profile = "default";
        }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Profile = options?.Profile ?? "default";
            Directory.CreateDirectory(ServiceFolder.Path);
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    /// <summary>Where the services keep what every process shares.</summary>
    internal static class ServiceFolder
    {
        public const string Variable = "SPACEVOX_SERVICES";

        public static string Path
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Variable);
                return string.IsNullOrEmpty(path) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spacevox-services") : path;
            }
        }

        public static string Sub(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs an edit of one shared file with the file held, so two processes never interleave.</summary>
        public static T Locked<T>(string file, Func<FileStream, T> edit)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return edit(stream);
                }
                catch (IOException) when (attempt < 100)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; private set; } = new AnonymousSignIn();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = new AnonymousSignIn();

        sealed class AnonymousSignIn : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    return Task.FromException(new InvalidOperationException("the services are not initialized"));
                // One anonymous identity per profile on this machine, as a cached session would give.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + UnityServices.Profile));
                PlayerId = Convert.ToHexString(hash, 0, 12);
                IsSignedIn = true;
                return Task.CompletedTask;
            }
        }
    }
}
