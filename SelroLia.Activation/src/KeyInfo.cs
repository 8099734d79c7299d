/*
 * Describes one license key for display: its id, its machine name, and whether it is Guardant or
 * Sentinel, hardware or software, and obsolete. Callers fill it through plain properties. ToString
 * combines the id text with localized resource strings for the list entry.
 */
namespace SelroLia.Activation
{
    public class KeyInfo
    {
        private const string _guardant = "Guardant";
        private const string _sentinel = "Sentinel";

        private long _id;
        private string _stringId;
        private string _machineName;
        private bool _isGuardant;
        private bool _isHl;
        private bool _isObsolete;

        /// <summary>
        /// A long holds unsigned Guardant ids without the sign problems an int would have.
        /// </summary>
        public long Id { get => _id; set => _id = value; }

        public string StringId
        {
            // An explicitly set value wins. Otherwise id 305419896 shows as "12345678" for
            // Guardant keys and "305419896" for Sentinel ones.
            get => _stringId ?? Id.ToString(IsGuardant ? "X8" : "D");
            set => _stringId = value;
        }

        public string MachineName { get => _machineName; set => _machineName = value; }

        public bool IsHardware { get => _isHl; set => _isHl = value; }

        public bool IsObsolete { get => _isObsolete; set => _isObsolete = value; }

        public bool IsGuardant { get => _isGuardant; set => _isGuardant = value; }

        /// <summary>
        /// The obsolete label appears only when the key is also hardware.
        /// </summary>
        public override string ToString() => IsHardware && IsObsolete
                ? StringId + $" ({Properties.Resources.KeyTypeHL} {(IsGuardant ? _guardant : _sentinel)}, {Properties.Resources.KeyTypeHLObsolete})"
                : StringId + $" ({(IsHardware ? Properties.Resources.KeyTypeHL : Properties.Resources.KeyTypeSL)} {(IsGuardant ? _guardant : _sentinel)})";
    }
}
