/*
 * Defines the data field keys, each member carrying its short key string in a Description
 * attribute, so VALUE maps to "val" and LIST_VALUES to "vals". ToString returns the member name,
 * not the key, so the key has to be read from the DescriptionAttribute.
 */
using FenraNor.Models;
using System.ComponentModel;

namespace FenraNor.Windows
{
    public enum DataDefinition
    {
        [Description("typ")]
        TYPE,
        [Description("val")]
        VALUE,
        [Description("vals")]
        LIST_VALUES,
        [Description("nxt_item")]
        NEXT_ITEM,
        [Description("src")]
        SOURCE,
        [Description("title")]
        TITLE,
        [Description("msg")]
        MESSAGE,
        [Description("lst")]
        LIST,
        [Description("num_lst")]
        NUM_LIST,
        [Description("rng")]
        NUM_RANGE,
        [Description("min")]
        NUM_MIN,
        [Description("max")]
        NUM_MAX,
        [Description("num")]
        NUM,
        [Description("start")]
        START,
        [Description("end")]
        END,
        [Description("ip4")]
        IP4,
        [Description("path")]
        PATH,
    }
}
