/*
 * Describes one video resolution with its frame-rate, data-rate and quality limits, and derives
 * display text and an aspect ratio from width and height. LongDesc and LongDesc2 are built on
 * first read and cached. When AspectRatio is empty, they compute it from the reduced width:height
 * and store it in AspectRatio. Equality and the hash use width, height, Desc, LongDesc, Selected
 * and AspectRatio, so comparing can build LongDesc as a side effect.
 */
using System;
using QuameLix.CommonUtils;
using QuameLix.ControlLibrary.Extensions;

namespace BriviRa.Quamelix.AddinFramework {
    public class Resolution : ICloneable {
        private string _longDesc;
        private string _longDesc2;

        public Resolution() { }

        #region Data Members

        public int Width {
            get;
            set;
        }

        public int Height {
            get;
            set;
        }

        public string Desc {
            get;
            set;
        }

        /// <summary>
        /// For example, 1920 by 1080 with Desc "HD" and an empty AspectRatio gives "1920 x 1080 -
        /// HD (16:9)". The cached text is kept when Width, Height or Desc change later; setting it
        /// to null or empty makes the next read rebuild it.
        /// </summary>
        public string LongDesc {
            get {
                if (string.IsNullOrEmpty(_longDesc))
                    _longDesc = string.Format("{0} x {1}{2}{3}",
                        Width, Height,
                        !string.IsNullOrEmpty(Desc) ? " - " + Desc : "",
                        " (" + (!string.IsNullOrEmpty(AspectRatio) ? AspectRatio : AspectRatio = GetComputedAspectRatio()) + ")");
                return _longDesc;
            }
            set {
                _longDesc = value;
            }
        }

        /// <summary>
        /// Same as LongDesc but without Desc, e.g. "1920 x 1080 (16:9)"; cached separately.
        /// </summary>
        public string LongDesc2 {
            get {
                if (string.IsNullOrEmpty(_longDesc2))
                    _longDesc2 = string.Format("{0} x {1}{2}", Width, Height,
                        " (" + (!string.IsNullOrEmpty(AspectRatio) ? AspectRatio : AspectRatio = GetComputedAspectRatio()) + ")");
                return _longDesc2;
            }
            set {
                _longDesc2 = value;
            }
        }

        public bool Selected {
            get;
            set;
        }

        public bool Available {
            get;
            set;
        }

        public bool Custom {
            get;
            set;
        }

        public string AspectRatio {
            get;
            set;
        }

        public decimal MaxFPS {
            get;
            set;
        }

        public int MinDataRate {
            get;
            set;
        }

        public int SuggestedDataRate {
            get;
            set;
        }

        public int MaxDataRate {
            get;
            set;
        }

        public int MinQuality {
            get;
            set;
        }

        public int MaxQuality {
            get;
            set;
        }

        #endregion Data Members

        /// <summary>
        /// Delegates to the Copy extension method.
        /// </summary>
        public object Clone() {
            return this.Copy();
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (obj.GetType() != typeof(Resolution)) {
                return false;
            }
            return Equals((Resolution)obj);
        }


        /// <summary>
        /// Reading LongDesc here builds and caches it on both objects if it is not set yet.
        /// Available, MaxFPS and the data-rate and quality limits are not compared.
        /// </summary>
        public bool Equals(Resolution other) {
            return other.Width == Width
                && other.Height == Height
                && Equals(other.Desc, Desc)
                && Equals(other.LongDesc, LongDesc)
                && other.Selected == Selected
                && other.AspectRatio == AspectRatio;
        }

        /// <summary>
        /// Combines the same fields as Equals by multiplying by 397 and XOR-ing; in the default
        /// unchecked context the multiplication wraps on overflow.
        /// </summary>
        public override int GetHashCode() {
            int hash = Width;
            hash = (hash * 397) ^ Height;
            hash = (hash * 397) ^ (Desc != null ? Desc.GetHashCode() : 0);
            hash = (hash * 397) ^ (LongDesc != null ? LongDesc.GetHashCode() : 0);
            hash = (hash * 397) ^ Selected.GetHashCode();
            hash = (hash * 397) ^ (AspectRatio != null ? AspectRatio.GetHashCode() : 0);
            return hash;
        }

        public static bool operator ==(Resolution left, Resolution right) {
            if(ReferenceEquals(left, right)) {
                return true;
            }
            if(ReferenceEquals(left, null) || ReferenceEquals(right, null)) {
                return false;
            }
            return left.Equals(right);
        }

        public static bool operator !=(Resolution left, Resolution right) {
            return !(left == right);
        }

        #region helper methods
        public string GetComputedAspectRatio(){
            int x, y;
            ComputeAspectRatio(Width, Height, out x, out y);
            return String.Format("{0}:{1}", x, y);
        }

        /// <summary>
        /// Reduces w:h by their greatest common divisor, swapping so the larger side comes first
        /// and swapping back for the result. 1920x1080 has GCD 120 and gives 16:9; 1080x1920 gives
        /// 9:16. Equal sides, including 0x0, give 1:1; 0x720 gives 0:1.
        /// </summary>
        public static void ComputeAspectRatio(int w, int h, out int x, out int y){
            x = 1;
            y = 1;
            if (w == h) {
                return;
            }

            var wasFlipped = false;
            if (w < h){
                wasFlipped = true;
                var temp = w;
                w = h;
                h = temp;
            }

            var gcf = GCD(w, h);

            if (wasFlipped)
            {
                x = h / gcf;
                y = w / gcf;
                return;
            }
            x = w / gcf;
            y = h / gcf;
        }

        /// <summary>
        /// Euclid's algorithm: GCD(1920, 1080) passes through (1080, 840), (840, 240), (240, 120)
        /// and (120, 0), then returns 120.
        /// </summary>
        static int GCD(int a, int b){
            if (b == 0)
                return a;
            return GCD(b, a % b);
        }

        public bool IsPortrait {
            get {
                return Height > Width;
            }
        }

        public bool IsLandscape {
            get {
                return Width > Height;
            }
        }

        public bool IsSquare {
            get {
                return Width == Height;
            }
        }
        #endregion helper methods
    }
}
