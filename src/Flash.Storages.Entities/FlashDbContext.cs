/*
 * Exposes the Flash tables as DbSets and routes EF Core diagnostic events into the application
 * logger. The model comes from configuration classes in this assembly. Each event passes
 * FilterMsg, which compares its level with a minimum from cached application settings, before
 * LoggingAction maps it to a logger method and GetException extracts any attached exception.
 */
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Entities.Models;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Talbetra.Flash.Common.Logger;
using System;

namespace Flash.Storages.Entities
{
    public class FlashDbContext : DbContext
    {
        private readonly ICacheService _cacheService;
        private readonly ICSWLogger _logger;

        public FlashDbContext(DbContextOptions<FlashDbContext> options, ICSWLogger logger, ICacheService cacheService)
            : base(options)
        {
            _logger = logger;
            _cacheService = cacheService;
        }

        public DbSet<FirmwareUpdateInfo> FirmwareUpdateInfo { get; set; }
        public DbSet<FlashPlate> FlashPlates { get; set; }
        public DbSet<FlashPlateTask> FlashPlateTasks { get; set; }
        public DbSet<FlashPlateTaskHistory> FlashPlateTaskHistories { get; set; }

        public DbSet<Notification> Notifications { get; set; }

        public DbSet<SynchronizationTask> SynchronizationTasks { get; set; }

        public DbSet<Models.Version> Versions { get; set; }

        public DbSet<FlashUserLoginAttempts> FlashUserLoginAttempts { get; set; }

        public DbSet<FlashUserToken> FlashUserTokens { get; set; }

        protected override void OnModelCreating([NotNull] ModelBuilder builder)
        {
            base.OnModelCreating(builder);

            // Picks up every IEntityTypeConfiguration class in this assembly, so table and key
            // settings live in those classes, not here.
            builder.ApplyConfigurationsFromAssembly(typeof(FlashDbContext).Assembly);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // EF Core calls FilterMsg first and invokes LoggingAction only for events it accepts.
            optionsBuilder.LogTo(FilterMsg, LoggingAction);
        }

        private void LoggingAction(EventData data)
        {
            var message = $"Database event: {data}";

            // Trace and Debug share LogDebug; only Error and Critical pass an exception, which may
            // be null.
            switch (data.LogLevel)
            {
                case LogLevel.None:
                    return;

                case LogLevel.Trace:
                case LogLevel.Debug:
                    _logger.LogDebug(message);
                    break;

                case LogLevel.Information:
                    _logger.LogInfo(message);
                    break;

                case LogLevel.Warning:
                    _logger.LogWarn(message);
                    break;

                case LogLevel.Error:
                    _logger.LogError(message, GetException(data));
                    break;

                case LogLevel.Critical:
                    _logger.LogException(message, GetException(data));
                    break;
            }
        }

        private bool FilterMsg(EventId id, LogLevel logLevel)
        {
            // Read from the cache on every call rather than stored in the context.
            var minimumLogLevel = _cacheService.GetApplicationSettingsConfigJson().SQLiteSettings.MinimumLogLevel;

            // Enum.TryParse is case-sensitive here and also accepts numbers: "Warning" or "3" lets
            // Warning, Error and Critical through, while "warning" or an empty value fails to
            // parse and blocks every event.
            return logLevel != LogLevel.None
                   && Enum.TryParse<LogLevel>(minimumLogLevel, out var minimumLevel) && logLevel >= minimumLevel;
        }

        private Exception GetException(EventData data)
        {
            // Only the four error event types carry an exception; any other EventData yields null.
            Exception result;
            switch (data)
            {
                case CommandErrorEventData eventData:
                    result = eventData.Exception;
                    break;

                case ConnectionErrorEventData eventData:
                    result = eventData.Exception;
                    break;

                case DbContextErrorEventData eventData:
                    result = eventData.Exception;
                    break;

                case DbContextTypeErrorEventData eventData:
                    result = eventData.Exception;
                    break;

                default:
                    result = null;
                    break;
            }

            return result;
        }
    }
}
