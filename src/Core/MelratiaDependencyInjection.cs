using System;
using Microsoft.Extensions.DependencyInjection;
using Grasshopper.Kernel;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.Prompting;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.History.TaskHistory;
using CyreTra.Core.Logging;
using CyreTra.Core.SlashCommands;
using CyreTra.Core.SlashCommands.Commands;
using Rhino.UI;

namespace CyreTra.Core
{
    /// <summary>
    /// Dependency injection container for the CyreTra.
    /// Simple and elegant service registration and resolution.
    /// </summary>
    public static class MelratiaDependencyInjection
    {
        /// <summary>
        /// Null before Initialize and after Dispose; every accessor below then throws
        /// InvalidOperationException. GetService returns null for an unregistered type, while
        /// GetRequiredService throws.
        /// </summary>
        private static IServiceProvider _serviceProvider;
        private static IServiceCollection _services;

        /// <summary>
        /// Initialize the DI container and register all services
        /// </summary>
        public static void Initialize(CyreTra plugin)
        {
            // A repeated call is a no-op, so settings from a later plugin argument are ignored
            // until Dispose runs.
            if (_serviceProvider != null)
            {
                Logger.Warning("MelratiaDependencyInjection already initialized. Skipping.");
                return;
            }

            _services = new ServiceCollection();
            
            // Load settings
            MelratiaSettings settings = MelratiaSettings.Load(plugin);
            
            // Registered as a ready-made instance, so the container does not dispose it.
            _services.AddSingleton(settings);
            // Type-registered singletons are built lazily on first resolve, not when the provider
            // is built.
            _services.AddSingleton<IConnectionManager, RhinoConnectionManager>();
            _services.AddSingleton<LicenseManager>();
            _services.AddSingleton<AccountManager>();
            _services.AddSingleton<FileIntegrityManager>();
            _services.AddSingleton<SaveAsDetector>();
            _services.AddSingleton<ToolExecutor>();
            _services.AddSingleton<ITaskStorage, TaskStorage>();
            _services.AddSingleton<ITaskHistoryManager, TaskHistoryManager>();
            // The factory creates the decorators directly, in this array order; none is resolved
            // from the container, so none can take injected services or is disposed by it.
            _services.AddSingleton<PromptDecoratorPipeline>(sp =>
                new PromptDecoratorPipeline(new IPromptDecorator[]
                {
                    new RenderFidelityPromptDecorator(),
                    new SyncPromptDecorator(),
                    new DrawingPromptDecorator(),
                    new OpenGhDocsPromptDecorator(),
                    new RhinoSelectionPromptDecorator(),
                    new GrasshopperCapabilitiesPromptDecorator(),
                    new GhCapabilitiesSyncPromptDecorator()
                }));
            
            // The chat's slash commands; /drawing only where the host supports it.
            _services.AddSingleton<ISlashCommandRegistry>(sp =>
            {
                var registry = new SlashCommandRegistry();
                registry.Register(new SyncCommand());
                registry.Register(new SelectCommand());
                registry.Register(new RenderCommand());
                registry.Register(new GrasshopperCommand());
                if (DrawingCommand.IsSupportedHost)
                {
                    registry.Register(new DrawingCommand());
                }
                return registry;
            });

            // Build service provider
            _serviceProvider = _services.BuildServiceProvider();
            
            Logger.Success("MelratiaDependencyInjection initialized successfully");
        }

        /// <summary>
        /// Get the service provider for resolving services
        /// </summary>
        public static IServiceProvider ServiceProvider => 
            _serviceProvider ?? throw new InvalidOperationException("DI not initialized. Call MelratiaDependencyInjection.Initialize() first.");

        /// <summary>
        /// Resolve a service by type
        /// </summary>
        public static T GetService<T>() where T : class => 
            ServiceProvider.GetService<T>();

        /// <summary>
        /// Resolve required service (throws if not found)
        /// </summary>
        public static T GetRequiredService<T>() where T : class => 
            ServiceProvider.GetRequiredService<T>();

        /// <summary>
        /// Get settings singleton
        /// </summary>
        public static MelratiaSettings Settings => GetRequiredService<MelratiaSettings>();

        /// <summary>
        /// Get connection manager
        /// </summary>
        public static IConnectionManager ConnectionManager => GetRequiredService<IConnectionManager>();

        /// <summary>
        /// Get license manager for license validation operations
        /// </summary>
        public static LicenseManager LicenseManager => GetRequiredService<LicenseManager>();

        /// <summary>
        /// Get account manager for license key storage operations
        /// </summary>
        public static AccountManager AccountManager => GetRequiredService<AccountManager>();

        /// <summary>
        /// Get file integrity manager
        /// </summary>
        public static FileIntegrityManager FileIntegrityManager => GetRequiredService<FileIntegrityManager>();

        /// <summary>
        /// Get tool executor
        /// </summary>
        public static ToolExecutor ToolExecutor => GetRequiredService<ToolExecutor>();

        /// <summary>
        /// Prompt decorator pipeline that injects context into outgoing user prompts.
        /// </summary>
        public static PromptDecoratorPipeline PromptDecoratorPipeline => GetRequiredService<PromptDecoratorPipeline>();

        /// <summary>
        /// Active task history manager.
        /// </summary>
        public static ITaskHistoryManager TaskHistoryManager => GetRequiredService<ITaskHistoryManager>();

        /// <summary>
        /// The chat's slash commands.
        /// </summary>
        public static ISlashCommandRegistry SlashCommandRegistry => GetRequiredService<ISlashCommandRegistry>();

        /// <summary>
        /// Slash commands are offered while the services are up.
        /// </summary>
        public static bool IsSlashFeatureEnabled => _serviceProvider != null;

        /// <summary>
        /// Dispose all services and clean up
        /// </summary>
        public static void Dispose()
        {
            // Disposes the IDisposable singletons the provider itself created.
            if (_serviceProvider is IDisposable disposable)
            {
                disposable.Dispose();
            }
            // Clearing the provider lets Initialize run again and build fresh singletons.
            _serviceProvider = null;
            _services = null;
            Logger.Info("MelratiaDependencyInjection disposed");
        }
    }
}
