/*
 * Chooses a shelf type for one label by ordering the options by length and taking the shortest one
 * that holds the text plus margin, falling back to the longest.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// 引出し線1本に対する自動棚形状選択の1候補。
    /// タイプ定義を不透明な <typeparamref name="TId"/> に抽象化する。
    /// </summary>
    /// <typeparam name="TId">棚形状タイプ定義の識別子</typeparam>
    public readonly struct ShelfOption<TId>
    {
        public ShelfOption(TId id, double shelfLength)
        {
            Id = id;
            ShelfLength = shelfLength;
        }

        /// <summary>棚形状タイプ定義の識別子。</summary>
        public TId Id { get; }

        /// <summary>水平棚長（mm 単位の長さ相当値をそのまま扱う）。</summary>
        public double ShelfLength { get; }
    }

    /// <summary>
    /// 引出し線1本に対する自動棚形状選択の純ヘルパ。
    /// </summary>
    public static class ShelfTypePicker
    {
        /// <summary>既定余白 (mm)。</summary>
        public const double DefaultMarginMm = 1.0;

        /// <summary>
        /// 水平棚長が (文字幅 + 余白) 以上の候補のうち最小長のもの。
        /// 該当無しなら最大長にフォールバック。候補 0 件は不正入力。
        /// </summary>
        public static TId Pick<TId>(double textWidth, IReadOnlyCollection<ShelfOption<TId>> options,
            double marginMm = DefaultMarginMm)
        {
            // OrderBy is stable, so equal lengths keep input order. Example: width 9, margin 1,
            // options 8, 10, 12 pick 10; width 20 picks 12.
            var sorted = options.OrderBy(o => o.ShelfLength).ToList();
            foreach (var o in sorted)
                if (o.ShelfLength >= textWidth + marginMm)
                    return o.Id;
            // An empty options collection makes this index -1 and throws.
            return sorted[sorted.Count - 1].Id;
        }
    }
}
