/*
 * Builds the display strings for one spell row from a breakdown row, and leaves the icon empty
 * until LoadIconAsync fetches it through the icon cache and sets the observable Icon.
 */
using System.Globalization;
using System.Threading.Tasks;
using VeldeRo.App.Services;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldeRo.App.ViewModels
{
    public sealed partial class SpellRowVm : ObservableObject
    {
        private readonly string _unique;

        [ObservableProperty] private Bitmap? _icon;

        public string Name { get; }
        public string Value { get; }
        public bool IsHeal { get; }
        public string Ticks { get; }
        public string Pct { get; }

        public SpellRowVm(SpellBreakdownRow r)
        {
            var names = SpellNames.Shared;
            Name   = names.DisplayName(r.Index);
            _unique = names.UniqueNameFor(r.Index);

            // When heal and damage are equal the row counts as damage.
            IsHeal = r.Heal > r.Damage;
            double v = IsHeal ? r.Heal : r.Damage;
            Value  = v.ToString("N0", CultureInfo.InvariantCulture);
            Ticks  = "x" + r.Ticks.ToString(CultureInfo.InvariantCulture);
            // ShareOfActor is multiplied by 100 and keeps at most one decimal, so 0.256 gives
            // "25.6%" and 0.25 gives "25%".
            Pct    = (r.ShareOfActor * 100.0).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Load the spell's icon. No-op when
        /// the index has no known unique id.</summary>
        public async Task LoadIconAsync()
        {
            if (_unique.Length == 0) return;
            var bmp = await IconCache.GetSpellAsync(_unique);
            // A null bitmap keeps any icon already set.
            if (bmp != null) Icon = bmp;
        }
    }
}
