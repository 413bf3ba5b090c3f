/*
 * Registers the Unity shell with dependency injection. The options are built and configured once,
 * at registration time, and added as a singleton. The shell itself is registered as a singleton
 * factory, so the container builds it when it is first resolved.
 */
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Session;
using IF.Assistant.Abstractions.Speech;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace IF.Assistant.Client.Unity.Features
{
    public static class UnityShellFeatureExtensions
    {
        public static IServiceCollection AddUnityShell(this IServiceCollection services)
        {
            return services.AddUnityShell(_ => { });
        }

        public static IServiceCollection AddUnityShell(this IServiceCollection services, Action<UnityShellOptions> configure)
        {
            var options = new UnityShellOptions();
            configure(options);

            services.AddSingleton(options);

            services.AddSingleton(sp =>
            {
                // IAssistant is required, so resolving it throws if it is missing. GetService
                // returns null for the other three services when they are unregistered, which
                // makes them optional.
                return new UnityShell(
                    sp.GetRequiredService<IAssistant>(),
                    sp.GetService<ISpeechControl>(),
                    sp.GetService<IStreamingSpeechSynthesizer>(),
                    sp.GetService<ISessionManager>());
            });

            return services;
        }
    }
}
