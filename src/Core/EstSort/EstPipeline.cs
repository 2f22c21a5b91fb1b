/*
 * Classifies batches of receipt items through EstSorter and records the user's later decisions on
 * them. Prepare runs each item's text through EstSorter.Classify and writes the result and its
 * folder path back onto the same item instances. ReviewItems picks out the items whose NeedsReview
 * flag is set, so they can be shown to the user. Accept, Skip and ApplyUserDecision then overwrite
 * an item's Classification and RelativePath with the user's choice. ToSortOptions turns the
 * pipeline settings into the sorter's settings for each of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norsavio.Core.EstSort;

public static class EstPipeline
{
    public static EstSortOptions ToSortOptions(EstPipelineOptions options)
    {
        // A null argument becomes default options instead of throwing, so callers can leave
        // options out.
        if (options is null) options = new EstPipelineOptions();
        // A null or empty Objects list falls back to EstFolders.DefaultObjects, so the sorter
        // never gets an empty list from the caller.
        var objects = options.Objects is { Count: > 0 } existing
            ? existing
            : EstFolders.DefaultObjects;

        return new EstSortOptions
        {
            Threshold = options.Threshold,
            Objects = objects,
            Learned = options.Learned,
            AiEnabled = options.AiEnabled,
            Ai = options.Ai,
            CancellationToken = options.CancellationToken,
        };
    }

    public static IReadOnlyList<EstPipelineItem> Prepare(IEnumerable<EstPipelineItem> items, EstPipelineOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        options ??= new EstPipelineOptions();

        // An IList is used as it stands; any other sequence is copied once. Either way the same
        // item instances are changed and returned.
        var list = items as IList<EstPipelineItem> ?? items.ToList();
        // With sorting off, no item is classified: each one is set to unsortiert with source
        // "skip", no review and an empty RelativePath.
        if (!options.Sort)
        {
            foreach (var item in list)
            {
                item.Classification = new EstClassification(
                    "unsortiert",
                    null,
                    0,
                    "Sortieren aus.",
                    false,
                    Array.Empty<EstAlternative>(),
                    null,
                    "skip");
                item.RelativePath = "";
            }
            // List<T> and arrays already implement IReadOnlyList, so the caller's own list comes
            // back; other ILists are copied.
            return list is IReadOnlyList<EstPipelineItem> ro ? ro : list.ToList();
        }

        // Built once outside the loop, so every item shares the same threshold, objects, learned
        // store and cancellation token.
        var sortOptions = ToSortOptions(options);
        foreach (var item in list)
        {
            // One failing item does not stop the batch. It lands in unsortiert with NeedsReview
            // true and source "error", and the exception message is kept in Reason.
            try
            {
                // Null text becomes empty, which Classify turns into an unsortiert result that
                // needs review.
                var classification = EstSorter.Classify(item.Text ?? "", sortOptions);
                item.Classification = classification;
                item.RelativePath = EstFolders.RelativePath(classification.FolderId, classification.ObjectName);
            }
            catch (Exception ex)
            {
                item.Classification = new EstClassification(
                    "unsortiert",
                    null,
                    0,
                    $"Beleg konnte nicht geprüft werden: {ex.Message}",
                    true,
                    Array.Empty<EstAlternative>(),
                    null,
                    "error");
                item.RelativePath = EstFolders.RelativePath("unsortiert", null);
            }
        }

        return list is IReadOnlyList<EstPipelineItem> rw ? rw : list.ToList();
    }

    public static IReadOnlyList<EstPipelineItem> ReviewItems(IEnumerable<EstPipelineItem>? items)
    {
        if (items is null) return Array.Empty<EstPipelineItem>();
        return items.Where(i => i.NeedsReview).ToList();
    }

    public static void Accept(EstPipelineItem item, string folderId, string? objectName, EstPipelineOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Options default here so ToSortOptions never sees null. If the options carry a learned
        // store, EstSorter.Accept records the sender there.
        item.Classification = EstSorter.Accept(item.Classification, folderId, objectName, ToSortOptions(options ?? new EstPipelineOptions()));
        item.RelativePath = EstFolders.RelativePath(item.Classification.FolderId, item.Classification.ObjectName);
    }

    /// <summary>
    /// Applies the user's choice to the item with <paramref name="sourcePath"/>: EstFolders.Other
    /// skips it, any other folder accepts it there (with options carrying a Learned store, the
    /// sender is remembered). Either way the item leaves review. <paramref name="kind"/> only
    /// tells what was chosen.
    /// </summary>
    public static List<EstPipelineItem> ApplyUserDecision(List<EstPipelineItem> items, string sourcePath, string kind,
        string folderId, string? objectName, EstPipelineOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Only the first item with a matching SourcePath is changed. An unknown path leaves every
        // item as it was and returns the same list.
        var item = items.FirstOrDefault(i => i.SourcePath == sourcePath);
        if (item is null) return items;
        if (folderId == EstFolders.Other) Skip(item);
        else Accept(item, folderId, objectName, options);
        return items;
    }

    public static void Skip(EstPipelineItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The path is reset to unsortiert, while EstSorter.Skip keeps the sender on the
        // classification.
        item.Classification = EstSorter.Skip(item.Classification);
        item.RelativePath = EstFolders.RelativePath("unsortiert", null);
    }
}
