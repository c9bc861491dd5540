using Solrenor.Comms;

namespace Solrenor.Config
{
    /// <summary>
    /// Handles the subscription.group_mask_.A fields
    /// </summary>
    internal class ConfigObjectGroupSubscriptionMaskFormatter : ConfigObjectFormatter
    {
        public ConfigObjectGroupSubscriptionMaskFormatter(string namePattern, string linkedObjects, string invalid)
            : base(namePattern, linkedObjects, invalid)
        {
        }

        public override string describe(ObjectMetadata translation, Snmp.SnmpSet data, string key, PrintItem item)
        {
            Snmp.SnmpElement val;
            // The mask starts from the key's own value; a missing key counts as disabled.
            bool subscriptionMask = data.TryGetValue(key, out val) && val.Bool;

            // a group mask has an additional declaration of geofence, so combine the geofence and
            // the mask to set the states correctly.
            if (linkedObjects_ != null)
            {
                item.Processed = new string[linkedObjects_.Length + 1];

                for (int i = 0; i < linkedObjects_.Length; i++)
                {
                    var name = new ObjectName(linkedObjects_[i]);
                    // Each linked object is read at the key's array index, so group N's mask is
                    // checked against group N's own setting.
                    name.ArrayIndex = new ObjectName(key).ArrayIndex;
                    // Only an explicit false forces Disable; a missing linked value leaves the
                    // mask unchanged.
                    if (data.TryGetValue(name.ToString(), out val) && val.Bool == false)
                    {
                        // if the mask for this group is enabled but the group is
                        // disabled, then override the mask - it is clearly disable in actuality
                        subscriptionMask = false;
                    }
                    item.Processed[i] = name.ToString();
                }
                // The key itself is listed last, after all the linked names.
                item.Processed[linkedObjects_.Length] = key;
            }
            else
            {
                item.Processed = new string[] { key };
            }
            item.Valid = true;
            return item.Value = subscriptionMask ? F.S("config_translator.boolean.enable", "Enable") : F.S("config_translator.boolean.disable", "Disable");
        }
    }
}
