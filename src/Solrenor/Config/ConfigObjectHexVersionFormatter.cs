using System;
using Comms;
using DRALAZO;
using Solrenor.Config;

namespace Solrenor.Config
{
    class ConfigObjectHexVersionFormatter : ConfigObjectFormatter
    {
        public ConfigObjectHexVersionFormatter(string nameFormat)
            : base(nameFormat)
        {
        }

        public override String describe(ObjectMetadata translation, DralazoSet data, String key, PrintItem item)
        {
            item.Valid = false;
            item.Processed = new String[] { key };
            DralazoElement element;

            if (data.TryGetValueNP(key, out element))
            {
                item.Valid = true;
                return item.Value = ClockConnectionInfo.NewVersionBreakdown.uint32_to_version(element.UInt32);
            }

            return item.Value = "";
        }
    }
}
