/*
 * A list of Resolution entries that loads from an XML document, writes its entries as XML
 * fragments or a JSON array, and compares and sorts by content. FromXml adds to whatever the list
 * already holds. ToXml writes only width, height, desc, selected and aspectRatio; ToJson writes
 * width, height, desc, aspectRatio and the LongDesc text. Equality is element by element in order,
 * using Resolution.Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using QuameLix.CommonUtils;
using QuameLix.ControlLibrary.Extensions;

namespace BriviRa.Quamelix.AddinFramework {
    public class ResolutionList : List<Resolution>, ICloneable {
        public ResolutionList() { }

        /// <summary>
        /// Expects a Resolutions root with resolution children. Missing values default to "0" or
        /// "". Any parse failure ends the load silently and keeps the entries added so far.
        /// Selected and Available are true only for "1". MaxFPS may be fractional ("29.97").
        /// </summary>
        public void FromXml(string xml) {
            var doc = new XmlDocument();
            try {
                doc.LoadXml(xml);
                // The path is relative to the document, so the root element must be named
                // Resolutions; any other root yields no nodes and nothing is added.
                var nodes = doc.SelectNodes("Resolutions/resolution");
                if (nodes == null)
                    return;

                foreach (XmlNode node in nodes) {
                    // An entry is added only after all its values parse, so a bad value never
                    // leaves a half-filled entry. Integers parse with the current culture, while
                    // MaxFPS uses the invariant culture, so "29.97" reads the same everywhere.
                    var r = new Resolution {
                        Height = int.Parse(node.GetXmlValueDef("height", "0")),
                        Width = int.Parse(node.GetXmlValueDef("width", "0")),
                        Selected = int.Parse(node.GetXmlValueDef("selected", "0")) == 1,
                        Available = int.Parse(node.GetXmlValueDef("available", "0")) == 1,
                        Desc = node.GetXmlValueDef("desc", ""),
                        AspectRatio = node.GetXmlValueDef("aspectRatio", ""),
                        MaxFPS =decimal.Parse(node.GetXmlValueDef("maxFPS", "0"), System.Globalization.CultureInfo.InvariantCulture),
                        MinDataRate = int.Parse(node.GetXmlValueDef("minDataRate", "0")),
                        SuggestedDataRate = int.Parse(node.GetXmlValueDef("suggestedDataRate", "0")),
                        MaxDataRate = int.Parse(node.GetXmlValueDef("maxDataRate", "0")),
                        MinQuality = int.Parse(node.GetXmlValueDef("minQuality", "0")),
                        MaxQuality = int.Parse(node.GetXmlValueDef("maxQuality", "0"))
                    };
                    Add(r);
                }
            }
            catch{
            }
        }

        /// <summary>
        /// Each entry becomes its own one-element document, and their outer XML texts are joined
        /// with no root or separator; FromXml needs a Resolutions root around them to read them
        /// back.
        /// </summary>
        public string ToXml() {
            var sb = new StringBuilder();
            foreach (var r in this) {
                var doc = new XmlDocument();
                doc.LoadXml("<resolution/>");
                doc.SetAttribute(doc.DocumentElement, "width", r.Width.ToString());
                doc.SetAttribute(doc.DocumentElement, "height", r.Height.ToString());
                doc.SetAttribute(doc.DocumentElement, "desc", r.Desc);
                doc.SetAttribute(doc.DocumentElement, "selected", r.Selected ? "1" : "0");
                doc.SetAttribute(doc.DocumentElement, "aspectRatio", r.AspectRatio);
                sb.Append(doc.OuterXml);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the array by hand, and numbers go through ToString and EncodeJsString like the
        /// text fields. Because aspectRatio is written before text, an entry with an empty
        /// AspectRatio writes the empty value. The LongDesc read that follows then fills the
        /// property for later calls.
        /// </summary>
        public string ToJson() {
            var sb = new StringBuilder();
            sb.Append("[");
            foreach(var r in this) {
                // After the opening bracket the length is 1, so only the first object has no
                // leading comma; two entries give [{...},{...}].
                sb.Append((sb.Length > 1 ? ",{" : "{"));
                sb.Append(string.Format("{0}:{1}", "width".EncodeJsString(), r.Width.ToString().EncodeJsString()));
                sb.Append(string.Format(",{0}:{1}", "height".EncodeJsString(), r.Height.ToString().EncodeJsString()));
                sb.Append(string.Format(",{0}:{1}", "desc".EncodeJsString(), r.Desc.EncodeJsString()));
                sb.Append(string.Format(",{0}:{1}", "aspectRatio".EncodeJsString(), r.AspectRatio.EncodeJsString()));
                sb.Append(string.Format(",{0}:{1}", "text".EncodeJsString(), r.LongDesc.EncodeJsString()));
                sb.Append("}");
            }

            sb.Append("]");

            return sb.ToString();
        }

        public object Clone() {
            return this.Copy();
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (obj.GetType() != typeof(ResolutionList)) {
                return false;
            }
            return Equals((ResolutionList)obj);
        }

        /// <summary>
        /// Lists of the same length with equal entries in the same order are equal.
        /// </summary>
        public bool Equals(ResolutionList other) {
            // Because the result starts from the count test, lists of different length are never
            // equal; the loop over the shorter list can only find a mismatch. Two empty lists are
            // equal.
            var R = Count == other.Count;
            var left = this.Count > other.Count ? other : this;
            var right = this.Count > other.Count ? this : other;

            for (var i = 0; i < left.Count; i++) {
                if (left[i].Equals(right[i]))
                    continue;
                R = false;
                break;
            }

            return R;
        }

        public override int GetHashCode() {
           return base.GetHashCode();
        }

        /// <summary>
        /// The reference checks come first, so two nulls are equal and one null is unequal without
        /// calling Equals.
        /// </summary>
        public static bool operator ==(ResolutionList left, ResolutionList right) {
            if (ReferenceEquals(left, right)) {
                return true;
            }
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) {
                return false;
            }
            return left.Equals(right);
        }

        public static bool operator !=(ResolutionList left, ResolutionList right) {
            return !(left == right);
        }

        /// <summary>
        /// Hides List.Sort() with an order by Width, then Height, then Desc. For example,
        /// 1920x1080, 1280x1024 and 1280x720 become 1280x720, 1280x1024, 1920x1080. string.Compare
        /// puts a null Desc before any text.
        /// </summary>
        public void Sort() {
            base.Sort((res1, res2) => {
                if (ReferenceEquals(res1, null)) return -1;
                if (ReferenceEquals(res2, null)) return 1;

                int nameCompare = res1.Width.CompareTo(res2.Width);
                if (nameCompare != 0) return nameCompare;

                int nameCompare2 = res1.Height.CompareTo(res2.Height);
                if (nameCompare2 != 0) return nameCompare2;

                return string.Compare(res1.Desc, res2.Desc);

            });
        }
    }
}
