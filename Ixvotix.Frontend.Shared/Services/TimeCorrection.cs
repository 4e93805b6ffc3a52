namespace Ixvotix.Frontend.Shared.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// A group of media items whose reported capture times appear to share a constant
/// offset from the existing catalog lineage, together with a suggested correction.
/// These suggestions are advisory only and must never be applied automatically.
/// </summary>
/// <param name="Make"> The camera make, or null when unknown. </param>
/// <param name="Model"> The camera model, or null when unknown. </param>
/// <param name="Serial"> The camera serial number, or null when unknown. </param>
/// <param name="MediaItems"> The number of media items. </param>
/// <param name="First"> The earliest unadjusted capture time, or null when no item has one. </param>
/// <param name="Last"> The latest unadjusted capture time, or null when no item has one. </param>
/// <param name="IxvotixApp"> Whether the device is the Ixvotix App itself. </param>
/// <param name="Correction"> The suggested correction in seconds, positive when capture times are recorded too early. </param>
/// <param name="Suggestions"> The alternative suggestions, best first. </param>
public record CaptureDevice(
    string? Make,
    string? Model,
    string? Serial,
    int MediaItems,
    DateTime? First,
    DateTime? Last,
    bool IxvotixApp,
    int Correction,
    IReadOnlyList<TimeSuggestion> Suggestions);

/// <summary>
/// Reports the capture devices of a workflow execution with their suggested corrections, according to its
/// current settings.
/// </summary>
/// <param name="ExecutionId"> The workflow execution. </param>
/// <param name="CanCorrect"> Whether the catalog lineage has a single, latest sync point. </param>
/// <param name="Devices"> The capture devices and their suggestions. </param>
/// <param name="Unknown"> The items with a known camera but no camera serial number, and which therefore cannot be judged. </param>
public record CaptureDevicesPage(long ExecutionId, bool CanCorrect, IReadOnlyList<CaptureDevice> Devices, int Unknown = 0);

/// <summary>
/// Defines a capture-device time correction to apply.
/// </summary>
/// <param name="Make"> The camera make, or null to match items with no make. </param>
/// <param name="Model"> The camera model, or null to match items with no model. </param>
/// <param name="Serial"> The camera serial number, or null to match items with no serial number. </param>
/// <param name="Correction"> The correction in seconds to add to capture times, positive to move them later. 1800 is 30 minutes. </param>
public record TimeCorrectionInput(string? Make, string? Model, string? Serial, int Correction);

/// <summary>
/// The effect of a capture-device time correction, before or after applying it.
/// </summary>
/// <param name="MediaItems"> The number of media items of the device. </param>
/// <param name="NewEvent"> The items that would start an event. </param>
/// <param name="NewDay"> The items that would start a day. </param>
/// <param name="Samples"> A sample of the device's media items and how the correction changes where they fall. </param>
public record TimeCorrectionPreview(int MediaItems, int NewEvent, int NewDay, IReadOnlyList<TimeCorrectionSample> Samples);

/// <summary>
/// A media item and how a capture-device correction changes where it falls.
/// </summary>
/// <param name="MediaItemId"> The media item. </param>
/// <param name="Name"> The file name, reconstructed from stored data when present. </param>
/// <param name="Before"> The public capture time before the correction. </param>
/// <param name="After"> The public capture time after the correction. </param>
/// <param name="EventBefore"> The event containing the item before the correction, or null. </param>
/// <param name="EventAfter"> The event containing the item after the correction, or null. </param>
public record TimeCorrectionSample(long MediaItemId, string Name, DateTime Before, DateTime After, string? EventBefore, string? EventAfter);
