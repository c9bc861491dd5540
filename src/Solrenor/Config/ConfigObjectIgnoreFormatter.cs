using System;
using Comms;
using DRALAZO;

namespace Solrenor.Config
{
    class ConfigObjectIgnoreFormatter : ConfigObjectFormatter
    {
        public ConfigObjectIgnoreFormatter(String format)
            : base(format)
        {
        }

        public override String describe(ObjectMetadata translation, DralazoSet data, String key, PrintItem item)
        {
            item.Processed = new String[] { key };
            item.Valid = true;
            item.Ignore = true;
            return item.Value = null;
        }
    }
}
