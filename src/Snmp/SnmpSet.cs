/*
 * Holds SnmpElement values under dotted string keys and adds access-aware lookups, tag-ordered
 * listing under a key prefix, bulk copying from other sets, and a sorted diff between two sets.
 * Entries whose Access is None stay stored but are left out of the listings and the access-checked
 * lookups. The Set overloads and Remove raise ValueChanged when they add, replace or remove an
 * entry, while SetError, SetAccess, assume and merge never raise it themselves. sub_value_change
 * is an element-level handler: it lets bit and mask constraints update related entries, then
 * re-raises the change with its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Snmp
{
    /// <summary>
    /// Being a Dictionary subclass, every base member stays callable, and calls made through a
    /// base-typed reference skip the access filtering and events added here.
    /// </summary>
    internal class SnmpSet : Dictionary<string, SnmpElement>
    {
        private uint tag = 0;

        /// <summary>
        /// This is a public delegate field, not an event, so outside code can replace it with = as
        /// well as add handlers with +=.
        /// </summary>
        public EventHandler<SnmpSetChangeEventArgs> ValueChanged;

        public SnmpSet()
            : base()
        {
        }

        /// <summary>
        /// Entries are stored as given, without being copied or re-owned by this set. A repeated
        /// key makes Add throw, and no ValueChanged is raised.
        /// </summary>
        public SnmpSet(IEnumerable<KeyValuePair<string, SnmpElement>> values)
        {
            foreach (var kvp in values)
            {
                this.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Each key gets an empty element owned by this set. A repeated key throws.
        /// </summary>
        public SnmpSet(params string[] keys)
        {
            foreach (string value in keys)
            {
                this.Add(value, new SnmpElement(this, (SnmpElement)null));
            }
        }

        /// <summary>
        /// The event is raised only when at least one handler is attached.
        /// </summary>
        protected void OnValueChanged(SnmpSetChangeEventArgs args)
        {
            if (this.ValueChanged != null)
            {
                ValueChanged(this, args);
            }
        }

        public bool Locked { get; set; }


        /// <summary>
        /// The key is found by a linear scan comparing values with ==. If the sender is not an
        /// element of this set, FirstOrDefault yields a null key and the method returns without
        /// raising anything.
        /// </summary>
        public void sub_value_change(object sender, EventArgs e)
        {
            SnmpElement elt = (sender as SnmpElement);
            if(elt == null) return;

            string key = this.FirstOrDefault(x => x.Value == elt).Key;
            if (string.IsNullOrEmpty(key)) return;

            // The constraint types are tested in this order and only the first match runs.
            // Constraint propagation happens before ValueChanged is raised for the original key.
            if((elt.Constraints is SnmpBitMaskConstraints))
            {
                (elt.Constraints as SnmpBitMaskConstraints).update_sub_values(this, key, elt);
            }
            else if(elt.Constraints is SnmpBitConstraints)
            {
                (elt.Constraints as SnmpBitConstraints).update_parent(this, elt);
            }
            else if (elt.Constraints is SnmpMaskConstraints)
            {
                (elt.Constraints as SnmpMaskConstraints).update_parent(this, elt);
            }

            SnmpSetChangeEventArgs args = new SnmpSetChangeEventArgs(key, elt);
            OnValueChanged(args);
        }

        /// <summary>
        /// A non-empty base is normalised to end with '.', so base "a.b" matches "a.b.1" but
        /// neither "a.bc" nor "a.b" itself, because the key must be longer than the prefix. An
        /// empty base matches every non-empty key.
        /// </summary>
        public List<string> GetKeyList(string keyBase)
        {
            SortedList<uint, string> keySort = new SortedList<uint, string>();
            string newKeyBase;
            if (keyBase == null || keyBase.Length == 0)
                newKeyBase = "";
            else if (keyBase[keyBase.Length - 1] != '.')
                newKeyBase = keyBase + '.';
            else newKeyBase = keyBase;
            foreach (var kvp in this)
            {
                if (kvp.Key.Length > newKeyBase.Length
                   && kvp.Key.Substring(0, newKeyBase.Length) == newKeyBase
                   && kvp.Value.Access != SnmpElement.AccessType.None)
                {
                    uint tag = kvp.Value.Tag;
                    // An untagged entry seen after others goes after the current highest tag. For
                    // example, with tags 5 and 0 met in that order, the second becomes 6 and the
                    // result is first, second. The first entry seen keeps tag 0, so the outcome
                    // depends on the dictionary's enumeration order.
                    if (tag == 0 && keySort.Count > 0)
                    {
                        tag = keySort.Keys.Max() + 1;
                    }
                    while (keySort.ContainsKey(tag)) tag++; // A tag already taken moves on to the next free one

                    keySort.Add(tag, kvp.Key);
                }
            }
            return new List<string>(keySort.Values);
        }

        /// <summary>
        /// Uses the same prefix and access filter as GetKeyList, but tag 0 is not moved to the end.
        /// With tags 5 then 0, this returns second, first, while GetKeyList returns first, second.
        /// </summary>
        public List<Tuple<string, SnmpElement>> GetList(string keyBase)
        {
            SortedList<uint, Tuple<string, SnmpElement>> itemSort = new SortedList<uint, Tuple<string, SnmpElement>>();
            string newKeyBase;
            if (keyBase == null || keyBase.Length == 0)
                newKeyBase = "";
            else if (keyBase[keyBase.Length - 1] != '.')
                newKeyBase = keyBase + '.';
            else newKeyBase = keyBase;
            foreach (var kvp in this)
            {
                if (kvp.Key.Length > newKeyBase.Length
                    && kvp.Key.Substring(0, newKeyBase.Length) == newKeyBase
                    && kvp.Value.Access != SnmpElement.AccessType.None)
                {
                    uint tag = kvp.Value.Tag;
                    while (itemSort.ContainsKey(tag)) tag++; // A tag already taken moves on to the next free one
                    itemSort.Add(tag, new Tuple<string, SnmpElement>(kvp.Key, kvp.Value));
                }
            }
            return new List<Tuple<string, SnmpElement>>(itemSort.Values);
        }

        /// <summary>
        /// Checks only existence and Access, so unlike the out overload it also returns elements
        /// that are errors. It returns null when the key is missing or hidden.
        /// </summary>
        public SnmpElement TryGetValue(string key)
        {
            if (!Accessable(key)) return null;
            return this[key];
        }

        public bool TryGetValueNP(string key, out SnmpElement work)
        {
            work = null;
            if (TryGetValue(key, out work)) return true;
            if (work != null) return true;
            return false;
        }

        /// <summary>
        /// Missing, hidden, error and invalid entries count as empty. String and Binary values also
        /// need non-empty text, and every other base type counts as non-empty once valid.
        /// </summary>
        public bool ContainsNonEmptyKey(string key)
        {
            SnmpElement value;
            if (TryGetValue(key, out value))
            {
                if (value == null) return false;
                if (value.IsError) return false;
                if (!value.IsValid) return false;
                if (value.BaseType == SnmpElement.Base.String)
                    return !string.IsNullOrEmpty(value.String);
                else if (value.BaseType == SnmpElement.Base.Binary)
                    return !string.IsNullOrEmpty(value.String);
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Shares the signature of Dictionary.TryGetValue and hides it. A hidden entry returns
        /// false with work still set, while an error entry returns false with work cleared to null.
        /// </summary>
        public bool TryGetValue(string key, out SnmpElement work)
        {
           
            // The base. prefix is required. Without it the call would resolve to this method and
            // recurse endlessly.
            if (!base.TryGetValue(key, out work))
                return false;
            if (work.Access == SnmpElement.AccessType.None)
                return false;
            if (work.IsError)
            {
                work = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does not check IsError, so error entries count as accessible.
        /// </summary>
        public bool Accessable(string key)
        {
            if (!ContainsKey(key)) return false;
            if (base[key].Access == SnmpElement.AccessType.None) return false;
            return true;
        }

        /// <summary>
        /// A missing key and a hidden key both report None.
        /// </summary>
        public SnmpElement.AccessType Access(string key)
        {
            if (!ContainsKey(key)) return SnmpElement.AccessType.None;
            return base[key].Access;
        }

        /// <summary>
        /// Plain lookup with no access or error filtering, returning null for a missing key.
        /// </summary>
        public SnmpElement Get(string key)
        {
            if (ContainsKey(key))
                return base[key];
            else
                return null;
        }

        /// <summary>
        /// Follows the return convention of the Set and SetAccess methods: true means a new key was
        /// added, false means an existing one was updated.
        /// </summary>
        public bool SetError(string key, SnmpElement.Error err)
        {
            if (ContainsKey(key))
            {
                base[key].Value = new SnmpElement(this, err);
                return false;
            }
            else
            {
                Add(key, new SnmpElement(this, err));
                return true;
            }
        }

        /// <summary>
        /// Returns only the number of keys added, not updated. For input {a existing, b new, c
        /// error}, it returns 1. Error entries in input are skipped entirely.
        /// </summary>
        public uint Set(SnmpSet input, bool merge = false)
        {
            if (input == null) return 0;

            uint updates = 0;
            SnmpElement work;
            foreach (var kvp in input)
            {
                if(kvp.Value.IsError) continue;

                if (base.TryGetValue(kvp.Key, out work))
                {
                    // Without merge, the existing element takes the input's type, access and tag.
                    // With merge, it keeps its own, and the payload below is stored under
                    // whichever BaseType results.
                    if(!merge)
                    {
                        work.BaseType = kvp.Value.BaseType;
                        work.Access = kvp.Value.Access;
                        work.Tag = kvp.Value.Tag;
                    }

                    // An input element that is not set clears the existing payload rather than
                    // leaving it unchanged.
                    if (kvp.Value.IsSet())
                        work.set_payload(work.BaseType, kvp.Value.String);
                    else
                        work.set_payload(work.BaseType, null);
                    
                }
                else
                {
                    updates++;
                    SnmpElement value;
                    Add(kvp.Key, value = new SnmpElement(this, kvp.Value));
                    OnValueChanged(new SnmpSetChangeEventArgs(kvp.Key, value));
                }
            }
            return updates;
        }

        /// <summary>
        /// Only the listed keys are copied, and keys absent from input or holding errors are
        /// skipped. Access and Tag are copied for both updated and new entries, but ValueChanged
        /// fires only for new ones, because value stays null on updates.
        /// </summary>
        public uint Set(SnmpSet input, IEnumerable<string> keys)
        {
            if (input == null) return 0;
            uint updates = 0;
            foreach (string key in keys)
            {
                SnmpElement value = null;
                if (input.ContainsKey(key) && !input[key].IsError)
                {
                    if (ContainsKey(key))
                        this[key].Value = input[key];
                    else
                    {
                        this.Add(key, value = new SnmpElement(this, input[key]));
                        updates++;
                    }
                    this[key].Access = input[key].Access;
                    this[key].Tag = input[key].Tag;
                    if (value != null)
                        OnValueChanged(new SnmpSetChangeEventArgs(key, value));
                }
            }
            return updates;
        }

        /// <summary>
        /// Builds the key from the parts, for example ("a", 3) becomes "a.3".
        /// </summary>
        public bool Set(string key, int index, object value)
        {
            return Set(key + '.' + index, value);
        }

        /// <summary>
        /// For an existing key, an SnmpElement argument replaces the stored object itself and
        /// raises ValueChanged. Any other value is assigned through the element's Value without a
        /// direct event here. New SnmpElement arguments are stored uncopied, and other values are
        /// wrapped in an element owned by this set.
        /// </summary>
        public bool Set(string key, object value)
        {
            if (ContainsKey(key))
            {
                if (value is SnmpElement) 
                { 
                    this[key] = (value as SnmpElement); 
                    OnValueChanged(new SnmpSetChangeEventArgs(key, (value as SnmpElement)));
                }
                else
                    this[key].Value = value;
                return false;
            }
            else
            {
                SnmpElement newValue;
                if (value is SnmpElement)
                    Add(key, newValue = (value as SnmpElement));
                else
                    Add(key, newValue = new SnmpElement(this, value));
                OnValueChanged(new SnmpSetChangeEventArgs(key, newValue));
                return true;
            }
        }

        /// <summary>
        /// Behaves like Set(key, value), but a newly added key also takes its Access and Tag from
        /// metadata when the parsed name is found. Existing keys ignore metadata.
        /// </summary>
        public bool Set(string key, object value, Comms.ObjectMetadata metadata)
        {
            if (ContainsKey(key))
            {
                if (value is SnmpElement) 
                { 
                    this[key] = (value as SnmpElement); 
                    OnValueChanged(new SnmpSetChangeEventArgs(key, (value as SnmpElement)));
                }
                else
                    this[key].Value = value;
                return false;
            }
            else
            {
                SnmpElement newValue;
                if (value is SnmpElement)
                    Add(key, newValue = (value as SnmpElement));
                else
                    Add(key, newValue = new SnmpElement(this, value));
                Comms.ObjectInfo oi;
                Comms.ObjectName name = new Comms.ObjectName(key);
                if(metadata.TryGetValue(name, out oi))
                {
                    // When value was passed in as an SnmpElement, these assignments change that
                    // caller-supplied object. They run before the event so that handlers see the
                    // final access and tag.
                    newValue.Access = oi.GetAccess(name.SubDeviceIndex);
                    newValue.Tag = oi.Ordering;
                }

                OnValueChanged(new SnmpSetChangeEventArgs(key, newValue));
                return true;
            }
        }

        /// <summary>
        /// Always returns true, unlike the other Set overloads. A new key's ValueChanged fires
        /// before set_payload, so handlers see the still-empty element.
        /// </summary>
        public bool Set(string key, string value, SnmpElement.Base btype)
        {
            if (!ContainsKey(key))
            {
                SnmpElement newValue = new SnmpElement(this, (SnmpElement)null);
                Add(key, newValue);
                OnValueChanged(new SnmpSetChangeEventArgs(key, newValue));
            }
            this[key].set_payload(btype, value);
            return true;
        }

        /// <summary>
        /// The access argument applies only to a newly added key. An existing key keeps its current
        /// Access.
        /// </summary>
        public bool Set(string key, object value, SnmpElement.AccessType access)
        {
            if (ContainsKey(key))
            {
                if (value is SnmpElement)
                {
                    this[key] = (value as SnmpElement);
                    OnValueChanged(new SnmpSetChangeEventArgs(key, (value as SnmpElement)));
                }
                else
                    this[key].Value = value;

                return false;
            }
            else
            {
                SnmpElement newValue;
                if (value is SnmpElement)
                    Add(key, newValue = (value as SnmpElement));
                else
                    Add(key, newValue = new SnmpElement(this, value));
                this[key].Access = access;
                OnValueChanged(new SnmpSetChangeEventArgs(key, newValue));
                return true;
            }
        }

        /// <summary>
        /// Relies on the AccessType enum's numeric order, where a larger value means more access.
        /// Missing keys are ignored, and an empty list returns None.
        /// </summary>
        public SnmpElement.AccessType MaximumAccess(IEnumerable<string> keys)
        {
            SnmpElement.AccessType max = SnmpElement.AccessType.None;
            foreach (string key in keys)
            {
                if (ContainsKey(key) && this[key].Access > max)
                    max = this[key].Access;
            }
            return max;
        }

        /// <summary>
        /// Any missing, hidden or error key makes the result None at once. An empty list returns
        /// ReadWrite.
        /// </summary>
        public SnmpElement.AccessType MinimumAccess(IEnumerable<string> keys)
        {
            SnmpElement.AccessType min = SnmpElement.AccessType.ReadWrite;
            SnmpElement tmp;
            foreach (string key in keys)
            {
                if(!TryGetValue(key, out tmp))
                return SnmpElement.AccessType.None;

                if (this[key].Access < min)
                    min = this[key].Access;
            }
            return min;
        }

        public bool SetAccess(string key, SnmpElement.AccessType access, uint tag)
        {
            if (ContainsKey(key))
            {
                // A stored null is replaced by a NoObject error element so that Access and Tag can
                // be set on it.
                if (this[key] == null) this[key] = new SnmpElement(this, SnmpElement.Error.NoObject);
                this[key].Access = access;
                this[key].Tag = tag;
                return false;
            }
            else
            {
                this.Add(key, new SnmpElement(this, (SnmpElement)null));
                this[key].Access = access;
                this[key].Tag = tag;
                return true;
            }
        }

        public bool SetAccess(string key, SnmpElement.AccessType access)
        {
            if (ContainsKey(key))
            {
                this[key].Access = access;
                return false;
            }
            else
            {
                this.Add(key, new SnmpElement(this, (SnmpElement)null));
                this[key].Access = access;
                return true;
            }
        }

        /// <summary>
        /// Merge-walks both key sets in sorted order. Keys found only here go to deleting with this
        /// set's element, and keys found only in compare go to inserting with compare's element.
        /// Keys found in both go to changed with compare's element, but only when their String
        /// texts differ. For example, {a,b,c} compared with {b,c,d}, where b differs, gives
        /// inserting {d}, deleting {a} and changed {b}.
        /// </summary>
        public Tuple<SnmpSet, SnmpSet, SnmpSet> Difference(SnmpSet compare)
        {
            SnmpSet inserting = new SnmpSet();
            SnmpSet deleting = new SnmpSet();
            SnmpSet changed = new SnmpSet();

            SortedSet<string> source = new SortedSet<string>(this.Keys);
            SortedSet<string> target = new SortedSet<string>(compare.Keys);
            bool moreSource = true;
            bool moreTarget = true;
            SortedSet<string>.Enumerator sEnum = source.GetEnumerator();
            SortedSet<string>.Enumerator tEnum = target.GetEnumerator();
            moreSource = sEnum.MoveNext();
            moreTarget = tEnum.MoveNext();
            while (moreSource || moreTarget)
            {
                if (!moreSource && moreTarget)
                {
                    inserting.Add(tEnum.Current, compare[tEnum.Current]);
                    moreTarget = tEnum.MoveNext();
                    continue;
                }
                if (!moreTarget && moreSource)
                {
                    deleting.Add(sEnum.Current, this[sEnum.Current]);
                    moreSource = sEnum.MoveNext();
                    continue;
                }
                // String.Compare must order keys the same way as the SortedSet's default comparer.
                // Otherwise the walk would step past equal keys and report them as both deleted
                // and inserted.
                int cmp = String.Compare(sEnum.Current, tEnum.Current);
                if (cmp < 0)
                {
                    deleting.Add(sEnum.Current, this[sEnum.Current]);
                    moreSource = sEnum.MoveNext();
                }
                else if (cmp > 0)
                {
                    inserting.Add(tEnum.Current, compare[tEnum.Current]);
                    moreTarget = tEnum.MoveNext();
                }
                else
                {
                    // Only the String text is compared, so differences in type, access or tag
                    // alone are not reported.
                    if (this[sEnum.Current].String != compare[tEnum.Current].String)
                        changed.Add(sEnum.Current, compare[tEnum.Current]);
                    moreSource = sEnum.MoveNext();
                    moreTarget = tEnum.MoveNext();
                }
            }
            return new Tuple<SnmpSet, SnmpSet, SnmpSet>(inserting, deleting, changed); 
        }

        /// <summary>
        /// Updates existing keys through their Value and ignores keys unknown here, raising no
        /// events directly.
        /// </summary>
        public void assume(SnmpSet input)
        {
            foreach (string key in input.Keys)
            {
                if (ContainsKey(key))
                    this[key].Value = input[key];
            }
        }

        /// <summary>
        /// Existing entries are replaced by copies owned by this set, and new entries also get the
        /// input's Access and Tag copied explicitly. No ValueChanged is raised.
        /// </summary>
        public void merge(SnmpSet input)
        {
            foreach (string key in input.Keys)
            {
                if (ContainsKey(key))
                    this[key] = new SnmpElement(this, input[key]);
                else
                {
                    this.Add(key, new SnmpElement(this, input[key]));
                    this[key].Access = input[key].Access;
                    this[key].Tag = input[key].Tag;
                }
            }
        }

        /// <summary>
        /// Hides Dictionary.Remove rather than overriding it, so removals made through a base-typed
        /// reference raise no event. A null element in the event arguments signals a removal.
        /// </summary>
        public bool Remove(string key)
        {
            if (base.Remove(key))
            {
                OnValueChanged(new SnmpSetChangeEventArgs(key, null));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Produces text such as "{a:1, b:2, }", keeping the trailing separator, with entries in
        /// dictionary enumeration order.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (var kvp in this)
            {
                sb.Append(kvp.Key);
                sb.Append(':');
                sb.Append(kvp.Value.String);
                sb.Append(", ");
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// The set's own tag, which is separate from the per-element Tag values used for ordering.
        /// </summary>
        public uint Tag
        {
            get { return tag; }
            set { tag = value; }
        }

    }
}
