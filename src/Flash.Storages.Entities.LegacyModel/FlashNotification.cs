/*
 * A run-progress notification for a plate run step, with fields serialized by Newtonsoft.Json.
 * TryParse builds one from any Notification-activity task using plate uuid, run step, counter and
 * local creation time.
 */
using System;
using System.ComponentModel;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Suite;
using Flash.Storages.Entities.Models;
using Newtonsoft.Json;

namespace Flash.Storages.Entities.LegacyModel;

public class FlashNotification : FlashTaskParamBase, IFlashNotification
{
    public FlashNotification(string uuid, int runStepId, int counter, DateTime? creationDate = default) : base(uuid, runStepId, counter, creationDate)
    {
        // Formats down to milliseconds; a null creationDate leaves CreationDate null.
        CreationDate = creationDate?.ToString("yyyy-MM-dd HH:mm:ss.fff");
        RunStepIndex = GetRunStepId();
    }

    /// <summary>
    /// DefaultValue only describes a default to serializers; it assigns nothing, so each int here
    /// starts at 0 until set.
    /// </summary>
    [DefaultValue(0)]
    public int Error { get; set; }

    [DefaultValue(-1)]
    public int EstimatedRemainingRunDuration { get; set; }

    [DefaultValue(-1)]
    public int EstimatedRemainingStepDuration { get; set; }

    [DefaultValue(0)]
    public int LastCycle { get; set; }

    public string ModuleName { get; set; }

    [DefaultValue(-1)]
    public int RunStepIndex { get; set; }

    public string CreationDate { get; set; }
    public string Notification { get; set; }

    /// <summary>
    /// Left out of the JSON; returns the uuid kept by the base class.
    /// </summary>
    [JsonIgnore] public string Uuid => GetUuid();

    public override string ToString()
    {
        return Notification;
    }

    /// <summary>
    /// FlashPlate must be present. Notification, ModuleName and the duration fields are not filled
    /// here.
    /// </summary>
    public static new bool TryParse(SynchronizationTask input, ref IFlashTaskParam output)
    {
        bool isInputWrongType = input is null || input.SynchronizationActivity != SynchronizationActivityEnum.Notification;
        if (isInputWrongType)
        {
            return false;
        }
        
        output = new FlashNotification(
            input.FlashPlate.PlateUuid,
            input.RunStepId,
            input.Counter,
            input.CreatedDate.LocalDateTime);
         
        output.SetId(input.Id);
        return true;
    }
}
