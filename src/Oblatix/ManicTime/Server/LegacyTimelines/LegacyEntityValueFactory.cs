/*
 * Builds EntityValues for legacy folders, groups, group lists and activities from their resources.
 * Values kept in text data are read through LegacyEntityTextDataHelper and combined with the
 * resource's own properties. References to other legacy entities are translated through
 * dictionaries that map their string ids to Change records, and each Change's EntityId is used.
 * Every result is built through EntityValues.CreateNonNullValues.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityValueFactory
    {
        public static EntityValues CreateFolder(FolderResource folder)
        {
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", folder.DisplayName),
                new KeyValuePair<string, object>("color", folder.Color),
                new KeyValuePair<string, object>("key", folder.DisplayKey)
            );
        }

        public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
        {
            // ToArray makes the text data get parsed once, because the pairs are enumerated both
            // by the All check and by the Append chain.
            IEnumerable<KeyValuePair<string, object>> groupValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

            // The display name is only a fallback: it is added when no text data pair named name
            // has a value.
            if (groupValues.All(pair => pair.Key != "name" || pair.Value == null))
            {
                groupValues = groupValues.Append(new KeyValuePair<string, object>("name", group.DisplayName));
            }

            // A FolderId that is missing from folders throws KeyNotFoundException, while a null
            // FolderId yields a null folderId entry.
            return EntityValues.CreateNonNullValues(
                groupValues
                    .Append(new KeyValuePair<string, object>("color", group.Color))
                    .Append(new KeyValuePair<string, object>("skipColor", group.SkipColor))
                    .Append(new KeyValuePair<string, object>("icon16", group.Icon16))
                    .Append(new KeyValuePair<string, object>("icon32", group.Icon32))
                    .Append(new KeyValuePair<string, object>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : (int?)null))
                    .Append(new KeyValuePair<string, object>("key", group.DisplayKey))
                    .ToArray()
            );
        }

        public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
        {
            // Each group id must be present in groups or the lookup throws, and the entity ids
            // keep the order of GroupIds.
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("color", groupList.Color),
                new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(id => groups[id].EntityId).ToArray())
            );
        }

        public static EntityValues CreateActivity(ActivityResource activity, bool setName,
            Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
        {
            // When the start and end times give no valid interval, the whole activity yields null
            // instead of values.
            var validTime = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);

            if (validTime == null)
            {
                return null;
            }

            // With setName false, the name entry is null. The time interval adds its own pair
            // through CreateFieldValue, and any GroupId or GroupListId missing from its dictionary
            // throws.
            return EntityValues.CreateNonNullValues(
                LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                    .Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null))
                    .Append(new KeyValuePair<string, object>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : (int?)null))
                    .Append(new KeyValuePair<string, object>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : (int?)null))
                    .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
                    .Append(validTime.CreateFieldValue())
                    .ToArray()
            );
        }
    }
}
