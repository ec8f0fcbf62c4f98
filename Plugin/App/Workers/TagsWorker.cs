/*
 * Every 30 minutes, unless the plugin is disabled, asks the user service for the tags of the
 * Visible and Manual categories and logs their values. The tags are only logged here, not stored,
 * and a null result is logged as null. Config changes replace _config through the subscription.
 */
using Awesome.Worker.Base;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Globals;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Plugin.App.Workers
{
    [Precreation]
    public class TagsWorker : BaseWorker
    {
        /// <summary>
        /// Работа с пользователями
        /// </summary>
        private readonly ISailPlayUserService _sailPlayUserService;

        /// <summary>
        /// Работа с настройками
        /// </summary>
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        private SailPlayPluginConfig _config;

        public TagsWorker(ISailPlayUserService sailPlayUserService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger) : base(nameof(TagsWorker), 30.Minutes(), logger)
        {
            _sailPlayUserService = sailPlayUserService;
            _configurationService = configurationService;
            _config = _configurationService.Get();
            _configurationService.Changed.Subscribe(item => _config = item);
            Start();
        }

        public override void Elapsed()
        {
            if (_config.PluginDisabled)
            {
                return;
            }
            // Categories are queried in turn; nothing here catches an exception, so a failure on
            // the first category skips the second.
            foreach (var categoryName in new[] { TagCategoryName.Visible, TagCategoryName.Manual })
            {
                var tags = _sailPlayUserService.GetCategoryTags(categoryName, true)?.Select(x => x.TagValue).ToArray();
                Logger.Information("Updated list of category {CategoryName} tags: {Tags}", Enum.GetName(typeof(TagCategoryName), categoryName), tags);
            }
        }
    }
}
