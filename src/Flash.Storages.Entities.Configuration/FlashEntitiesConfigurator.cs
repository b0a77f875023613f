/*
 * Registers the entity-storage layer in dependency injection: a scoped SQLite `FlashDbContext`,
 * the transient repositories and services that use it, and singleton pieces that live outside any
 * request scope. The context reads its connection string from the cache service's application
 * settings each time options are built, so the cache service must be registered and populated
 * before any context is resolved. Singletons reach scoped repositories only through new scopes:
 * one comes from the registered factory delegate, and `ImageCapturedHandler` creates its own.
 * MediatR must be set up elsewhere for the handler registration to receive published
 * image-captured messages.
 */
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.DataModel.EventArguments;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Bridges;
using Flash.Storages.Entities.Handlers;
using Flash.Storages.Entities.Repositories;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Storages.Entities.Services;
using Flash.Storages.Entities.Services.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Configuration
{
    [ExcludeFromCodeCoverage]
    public static class FlashEntitiesConfigurator
    {
        /// <summary>
        /// Add services and extensions in Startup.cs
        /// </summary>
        public static void ConfigureFlashEntitiesServices(this IServiceCollection services)
        {
            // Both the context and its options are scoped, so this lambda runs once per scope and
            // picks up the current connection string from the cache rather than one fixed at
            // startup.
            services.AddDbContext<FlashDbContext>((serviceProvider, options) =>
                {
                    var cacheService = serviceProvider.GetService<Cache.Abstractions.ICacheService>();

                    var connectionString = cacheService.GetApplicationSettingsConfigJson().SQLiteSettings.ConnectionString;

                    options.UseSqlite(connectionString);
                }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            services.AddTransient<IDatabaseMigrator, DatabaseMigrator>();
            services.AddTransient<IDatabaseConfigurator, DatabaseConfigurator>();
            services.AddTransient<IFlashDataModelConverter, FlashDataModelConverter>();
            services.AddTransient<IFlashPlateRepository, FlashPlateRepository>();
            services.AddTransient<IFlashPlateTaskRepository, FlashPlateTaskRepository>();
            services.AddTransient<IFlashPlateTaskHistoryRepository, FlashPlateTaskHistoryRepository>();
            services.AddTransient<INotificationRepository, NotificationRepository>();
            services.AddTransient<ISynchronizationTaskRepository, SynchronizationTaskRepository>();
            services.AddTransient<IFlashPlateManagementService, FlashPlateManagementService>();
            services.AddTransient<IFlashTaskRepository, FlashTaskRepository>();
            services.AddTransient<IFlashUserLoginAttemptsRepository, FlashUserLoginAttemptsRepository>();
            services.AddTransient<IFlashUserTokensRepository, FlashUserTokensRepository>();

            // Singletons cannot take the transient repository directly without keeping one
            // `DbContext` alive for the whole process; each call of this delegate instead opens a
            // new scope and returns a repository bound to that scope's context.
            services.AddSingleton<Func<ISynchronizationTaskRepository>>(sp => () =>
            {
                var scope = sp.GetRequiredService<IServiceScopeFactory>().CreateScope();
                return scope.ServiceProvider.GetService<ISynchronizationTaskRepository>();
            });
            services.AddSingleton<IRepositoryBridge, RepositoryBridge>();
            services.AddSingleton<ImageCapturedHandler>();
            // Resolves the MediatR handler interface to the same singleton registered just above,
            // so MediatR dispatch and direct resolution of `ImageCapturedHandler` share one
            // instance.
            services.AddSingleton<INotificationHandler<ImageCapturedMessage<ImageCapturedData>>>(sp =>
                sp.GetRequiredService<ImageCapturedHandler>());
        }
    }
}
