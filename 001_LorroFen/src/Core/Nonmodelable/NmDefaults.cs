/*
 * Builds the default catalog of non-modelled items. It holds stand-alone positions with their own
 * calculation methods, insulation and fire-protection complexes, consumable types linked to a
 * complex by complex id, outdoor variants of several complexes, and a few positions with no rule
 * that the user quantifies by hand. Create fills one NmCatalog in a fixed order, and the order
 * matters: later builders look up complexes and types added earlier, clone some of them and insert
 * new complexes in front of existing ones. Rule-based types carry NmBasis entries tagged with one
 * of the category labels below, so each figure keeps its source next to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// Предустановленный состав комплекта: простые позиции и комплексы изоляций по
    /// документации изготовителей. У каждой позиции и каждого значения в ней — основание:
    /// норматив СП, данные изготовителя в РФ либо разбор проекта LorroFen.
    ///
    /// Поменялся нормативный документ или документация изготовителя — правит этот класс и
    /// пересобирает поставку. Пользователь правит комплекты через окно комплекта: это данные.
    /// </summary>
    public static class NmDefaults
    {
        /// <summary>
        /// Category labels passed as the first argument of NmBasis: normative document, maker's
        /// data, reference value, and a correction made inside this project. Every basis built here
        /// takes one of these strings, so changing a constant relabels all entries of that category
        /// at once.
        /// </summary>
        private const string Norm = "Норматив";
        private const string Maker = "Производитель";
        private const string Src = "Справочно";
        /// <summary>
        /// Marks places where the project departs from the cited source, such as the paint unit
        /// switched to kg or the glue joint length taken as the tube length.
        /// </summary>
        private const string Fix = "Поправка LorroFen";

        /// <summary>
        /// Shared explanation for fastener positions whose maker is not the insulation maker. It is
        /// passed by reference to several Ins calls, so editing it updates all of them. The washer
        /// of the fire complex repeats this text inline with an extra code, so that entry has to be
        /// edited separately.
        /// </summary>
        private const string TermoclipBasis = "Крепёж РОКВУЛ не выпускает — в его спецификации графа «Завод-изготовитель» у штифтов, шайб и лент пустая. " +
            "Изготовитель — TERMOCLIP, с 2024 года марка ТЕХНОНИКОЛЬ; коды — ЕКН ТЕХНОНИКОЛЬ (техлисты 04.2026). " +
            "В каталоге РОКВУЛ ТУ указаны с ошибкой: штифты и шайбы — ТУ 5285-021-14174198-2011, лента ЛС — ТУ 5285-023-14174198-2011.";

        /// <summary>
        /// Text form of the norms returned by Covering(); keep the two in step when a factor
        /// changes. The formula expands as 1.2·(0.05 + π·D) = 1.2·π·D + 0.06, and π·D is the
        /// insulation area per metre, hence Pipes(Area, 1.2) plus Pipes(Length, 0.06). For D = 0.1
        /// m: 1.2 × 0.314 + 0.06 ≈ 0.44 m² of covering per metre of pipe.
        /// </summary>
        private const string CoveringBasis = "Расход — формула покровного материала Energopack TK (рекомендации НИУ МГСУ, разд. 10.2.3): " +
            "1,2·[0,05 + π·Dиз] м² на 1 м = 1,2 × площадь изоляции + 0,06 × длина. На воздуховодах — площадь × 1,1 (нахлёст 40–50 мм).";

        /// <summary>
        /// Appended to the covering-roll positions that are wrapped in Off. It tells the user why
        /// the roll starts switched off and when to turn it on.
        /// </summary>
        private const string FactoryCovering = "Выключено: у трубок и рулонов с заводским покрытием рулон не нужен. " +
            "Включайте, если покрытие монтируется отдельно.";

        /// <summary>
        /// Assembles a new catalog on each call with no static state kept, so each caller gets its
        /// own instance to edit. Steps run in a fixed order: plain positions, base complexes with
        /// their types, outdoor variants, the stitched-mat complex, then manual positions last.
        /// </summary>
        public static NmCatalog Create()
        {
            var catalog = new NmCatalog();
            // Plain yields lazily; AddRange walks the sequence once here, so every run of Create
            // builds fresh NmType objects.
            catalog.Types.AddRange(Plain());
            AddComplexes(catalog);
            // Must follow AddComplexes. AddOutdoor clones base types by id and inserts each
            // outdoor complex at the index of its base complex, so running it earlier would leave
            // those lookups without a target.
            AddOutdoor(catalog);
            // AddTechno is internal and returns early when its complex already exists. On the new
            // catalog built here it always runs in full.
            AddTechno(catalog);
            // Manual positions are added last, so they follow every rule-based position in Types.
            catalog.Types.AddRange(ManualTypes());
            return catalog;
        }

        // -- позиции, которые проект задаёт сам ---------------------------------

        /// <summary>Пластиковые трубы в крепления и окраску стальных не идут.</summary>
        private static List<NmCondition> NoPlastic() => new List<NmCondition>
        {
            new NmCondition("Тип", NmOp.Contains, "полипропилен; полиэтилен")
        };

        /// <summary>
        /// Yields the stand-alone positions; none of them has a ComplexId. Each picks its own
        /// Method (pipe fixtures, duct fixtures or paint). The steel-only items get the plastic
        /// exclusion from NoPlastic, which builds a new list per call, so no two types share one
        /// exclusion list. The pipe-fixture rows are listed by rising first value, the nominal bore
        /// from 15 to 150. Per their own basis text, pipes larger than the last row are counted by
        /// that row.
        /// </summary>
        private static IEnumerable<NmType> Plain()
        {
            // Крепления для трубопроводов: масса на 1 м по шагу креплений СП 73 (п. 6.1.8, табл. 2).
            yield return new NmType
            {
                Id = "bz-pipe-fix", Name = "Крепления для трубопроводов", Unit = "кг",
                Method = NmMethod.PipeFixtures, Rounding = 0.1, Exclusions = NoPlastic(),
                PipeFixtures =
                {
                    new NmPipeFixtureStep(15, 0.136, 0.727), new NmPipeFixtureStep(20, 0.12, 0.55),
                    new NmPipeFixtureStep(25, 0.106, 0.625), new NmPipeFixtureStep(32, 0.1, 0.7),
                    new NmPipeFixtureStep(40, 0.114, 0.727), new NmPipeFixtureStep(50, 0.144, 0.81),
                    new NmPipeFixtureStep(70, 0.195, 0.85), new NmPipeFixtureStep(80, 0.224, 1.075),
                    new NmPipeFixtureStep(100, 0.372, 1.334), new NmPipeFixtureStep(125, 0.529, 1.48),
                    new NmPipeFixtureStep(150, 0.615, 1.767)
                },
                Basis =
                {
                    new NmBasis(Norm, "СП 73.13330.2016, п. 6.1.8, табл. 2 — наибольшие расстояния " +
                        "между креплениями стальных трубопроводов (DN15: 2,5 м без изоляции / 1,5 м " +
                        "с изоляцией … DN150: 8 / 6 м)."),
                    new NmBasis(Norm, "Там же, п. 6.1.9 — на стояках крепления ставят на половине " +
                        "высоты этажа."),
                    new NmBasis(Src, "Масса креплений на 1 м — практика для стальных труб; трубы " +
                        "крупнее последней строки считаются по ней. Пластиковые трубы исключены: " +
                        "для них нужна своя таблица.")
                }
            };

            // Крепления воздуховодов: круглые — по диаметру, прямоугольные — по периметру
            // сечения (СП 73, п. 6.5.5, 6.5.7).
            yield return new NmType
            {
                Id = "bz-duct-fix", Name = "Крепления для воздуховодов", Unit = "кг",
                Method = NmMethod.DuctFixtures, Rounding = 0.1,
                RoundDuctFixtures =
                {
                    new NmStep(160, 0.2), new NmStep(250, 0.3), new NmStep(315, 0.4),
                    new NmStep(450, 0.6), new NmStep(560, 0.8), new NmStep(1000, 1.3)
                },
                RectDuctFixtures =
                {
                    new NmStep(500, 0.25), new NmStep(800, 0.4), new NmStep(1200, 0.6),
                    new NmStep(1800, 0.9), new NmStep(2600, 1.3), new NmStep(4000, 1.8)
                },
                Basis =
                {
                    new NmBasis(Norm, "СП 73.13330.2016, п. 6.5.5 — горизонтальные металлические " +
                        "воздуховоды: крепления не реже 4 м при Ø или большей стороне < 400 мм, не " +
                        "реже 3 м при ≥ 400 мм."),
                    new NmBasis(Norm, "Там же, п. 6.5.7 — вертикальные воздуховоды: не реже 4,5 м."),
                    new NmBasis(Src, "Масса на 1 м — практика: круглые по диаметру, прямоугольные " +
                        "по периметру сечения.")
                }
            };

            // Краска: расход в кг/м² по техническому листу материала.
            yield return new NmType
            {
                Id = "bz-paint", Name = "Краска для трубопроводов в 2 слоя", Unit = "кг",
                Method = NmMethod.Paint, PaintRate = 0.13, ReservePercent = 5, Rounding = 0.1,
                Exclusions = NoPlastic(),
                Basis =
                {
                    new NmBasis(Src, "Расход — по техническому листу материала (кг на 1 м² на " +
                        "заданное число слоёв). Нормы расхода краски в своде правил нет."),
                    new NmBasis(Fix, "Единица — кг: расход задан в кг/м² (в прежнем каталоге стояли литры).")
                }
            };

            // Primer uses the same Paint method as the paint before it, differing in rate (0.1
            // against 0.13 kg/m²) and in its single basis entry. It also excludes plastic pipes,
            // so primer and paint apply to the same set of pipes.
            yield return new NmType
            {
                Id = "bz-primer", Name = "Грунтовка универсальная", Unit = "кг",
                Method = NmMethod.Paint, PaintRate = 0.1, ReservePercent = 5, Rounding = 0.1,
                Exclusions = NoPlastic(),
                Basis = { new NmBasis(Src,
                    "Расход — по техническому листу материала.") }
            };
        }

        /// <summary>Позиции без правила: проект их не считает и не учитывает, пока пользователь
        /// не поставит им объём вручную.</summary>
        private static IEnumerable<NmType> ManualTypes()
        {
            // Manual positions carry only identity, unit and method: no norms, rounding,
            // conditions or basis entries. The refrigerant is the one of the three with a Note.
            yield return new NmType { Id = "bz-anticorr", Name = "Антикоррозионное покрытие в 2 слоя по грунту", Unit = "кг", Method = NmMethod.Manual };
            yield return new NmType { Id = "bz-glycol", Name = "Пропиленгликоль, водный раствор 45 %", Unit = "л", Method = NmMethod.Manual };
            yield return new NmType { Id = "bz-r410a", Name = "Хладагент R410A", Unit = "кг", Method = NmMethod.Manual, Note = "Дозаправка по паспорту наружного блока" };
        }

        // -- утилиты ------------------------------------------------------------

        private static NmComplex Complex(string id, NmComplexKind kind, bool enabled, string name, string maker, NmRule rule) =>
            new NmComplex { Id = id, Kind = kind, Enabled = enabled, Name = name, Maker = maker, Rule = rule };

        /// <summary>Правило комплекта: где действует, длина трубки и условия отбора.</summary>
        private static NmRule Rule(NmWhere where, double tube, NmMatch match, params NmCondition[] conditions) => new NmRule
        {
            Where = where, TubeLengthM = tube, Match = match, Conditions = conditions.ToList()
        };

        /// <summary>
        /// Helpers for the two parameters the complex rules filter on, each a Contains test. As
        /// elsewhere in this file, several spellings are passed together in one semicolon-separated
        /// value string.
        /// </summary>
        private static NmCondition TypeName(string value) => new NmCondition("Имя типа", NmOp.Contains, value);
        private static NmCondition MakerIs(string value) => new NmCondition("Изготовитель", NmOp.Contains, value);

        /// <summary>
        /// Builds one consumable bound to a complex through complexId, with Method always
        /// ByInsulation. The packs, norms and basis arrays become new lists through ToList, so the
        /// arrays written at the call site are not the lists the type holds. An empty packs array
        /// gives an empty Packs list. enabled sets the initial state; several callers pass true and
        /// switch the type off right afterwards, directly or through Off, with the same end result.
        /// </summary>
        private static NmType Ins(string id, string complexId, bool enabled, string name, string unit,
            double rounding, string mark, string code, string maker, double[] packs, NmNorm[] norms,
            params NmBasis[] basis) => new NmType
        {
            Id = id, Enabled = enabled, Name = name, Mark = mark, Code = code, Maker = maker,
            Unit = unit, Rounding = rounding, Method = NmMethod.ByInsulation,
            ComplexId = complexId, Norms = norms.ToList(), Packs = packs.ToList(),
            Basis = basis.ToList()
        };

        /// <summary>
        /// Shorthands binding a norm to pipes or to ducts; the base names the quantity the value
        /// applies to, and kind defaults to Constant. Callers that pass ByThickness or ByFireRating
        /// give 0 as the value and fill ThicknessTable or FireRatingTable on the same type.
        /// </summary>
        private static NmNorm Pipes(NmBase @base, double value, NmNormKind kind = NmNormKind.Constant) => new NmNorm(NmWhere.Pipes, @base, value, kind);
        private static NmNorm Ducts(NmBase @base, double value, NmNormKind kind = NmNormKind.Constant) => new NmNorm(NmWhere.Ducts, @base, value, kind);

        /// <summary>
        /// Turns a flat argument list into (key, value) steps, two numbers at a time. The loop
        /// stops once fewer than two numbers remain, so an odd trailing number is dropped without
        /// notice and an empty call gives an empty list. Example: Steps(30, 0.6, 60, 0.8, 90)
        /// yields (30, 0.6) and (60, 0.8); the 90 is not used.
        /// </summary>
        private static List<NmStep> Steps(params double[] pairs)
        {
            var steps = new List<NmStep>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) steps.Add(new NmStep(pairs[i], pairs[i + 1]));
            return steps;
        }

        // -- комплексы изоляций -------------------------------------------------

        private static void AddComplexes(NmCatalog c)
        {
            // ===== K-FLEX — ST по стали ==================================================

            c.Complexes.Add(Complex("bz-kflex", NmComplexKind.Insulation, true, "K-FLEX — трубки и листы",
                "ООО «К-ФЛЕКС»", Rule(NmWhere.All, 2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "K-FLEX; К-ФЛЕКС"),
                    new NmCondition("Изготовитель", NmOp.Contains, "K-FLEX; К-ФЛЕКС"))));

            // K-414: на трубах — формула клея ТР 12324, ф. 10.3.9; на воздуховодах — 0,3 л/м².
            c.Types.Add(Ins("bz-kflex-glue", "bz-kflex", true, "Клей K-FLEX K-414", "л", 0.1,
                "K-414", "850CL020004", "ООО «К-ФЛЕКС»", new[] { 0.8, 2.6 },
                new[] { Pipes(NmBase.GlueFormula, 0.3), Ducts(NmBase.Area, 0.3) },
                new NmBasis(Maker, "K-FLEX, руководство по монтажу, с. 9 — 0,3 л/м² на две " +
                    "склеиваемые поверхности."),
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, ф. 10.3.9 — клей на 1 м " +
                    "трубопровода; ℓ — длина трубки из правила комплекта (трубки 2 м, с покрытием 1 м)."),
                new NmBasis(Src, "Код 850CL020004 — банка 2,6 л; 0,8 л — 850CL020003 (по данным дистрибьюторов).")));

            // Лента ST: ТР 12324, ф. 10.3.10: L = 1,1·[1 + π(d+2δ)] на 1 м; только на трубах.
            c.Types.Add(Ins("bz-kflex-tape", "bz-kflex", true, "Лента самоклеящаяся K-FLEX ST 3×50 мм", "м", 1,
                "K-FLEX ST", "850NS020050", "ООО «К-ФЛЕКС»", new[] { 15d },
                new[] { Pipes(NmBase.TapeFormula, 1.1) },
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, ф. 10.3.10: L = 1,1·[1 + π(d+2δ)] на " +
                    "1 м; при ℓ = 2 м совпадает с табл. 7 рекомендаций НИУ МГСУ для Energoflex.")));

            // k-FINISH — 0,5 л/м² в два слоя; выключено.
            var kflexPaint = Ins("bz-kflex-paint", "bz-kflex", true, "Краска K-FLEX k-FINISH, белая", "л",
                0.1, "K-FINISH 2.5 lt white", "850VR020058", "ООО «К-ФЛЕКС»", new[] { 2.5 },
                new[] { Pipes(NmBase.Area, 0.5), Ducts(NmBase.Area, 0.5) },
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, п. 7.7.2; каталог — 0,45–0,5 л/м² в два " +
                    "слоя, банка 2,5 л."),
                new NmBasis(Src, "Код — по данным дистрибьюторов; серая — 850VR020105."),
                new NmBasis(Src, "Защита от ультрафиолета изоляции без покрытия на открытом воздухе. " +
                    "Выключено: включайте, если изоляция на улице окрашивается."));
            // The paint is built enabled and only then switched off, so the complex ships with it
            // present but off. The user turns it on where outdoor insulation gets painted. Its
            // norm of 0.5 l/m² applies to both pipes and ducts.
            kflexPaint.Enabled = false;
            c.Types.Add(kflexPaint);

            // ===== РУ-ФЛЕКС — ST по стали ==================================================

            c.Complexes.Add(Complex("bz-ruflex", NmComplexKind.Insulation, false, "РУ-ФЛЕКС — трубки и листы",
                "ООО «РТК»", Rule(NmWhere.All, 2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "РУ-ФЛЕКС; RU-FLEX"),
                    new NmCondition("Изготовитель", NmOp.Contains, "РУ-ФЛЕКС; РТК"))));

            // Клей на трубах — по таблице толщин (метры трубки на 1 л); на воздуховодах 0,29 л/м².
            var ruGlue = Ins("bz-ruflex-glue", "bz-ruflex", true, "Клей РУ-ФЛЕКС 454", "л", 0.1,
                "РУ-ФЛЕКС 454", "4627127864580", "ООО «РТК»", new[] { 1.0, 3.0, 5.0 },
                new[] { Pipes(NmBase.Length, 0, NmNormKind.ByThickness), Ducts(NmBase.Area, 0.29) },
                new NmBasis(Maker, "РУ-ФЛЕКС, альбом технических решений (ред. В-IX, 2025), табл. 5.1 — " +
                    "трубки с разрезом 190…40 м на 1 л; лист — 3–4 м² на 1 л."),
                new NmBasis(Src, "Артикул (EAN) — прайс ООО «РТК» от 01.01.2026: 5 л — 4627127864580, " +
                    "3 л — 4627127864566, 1 л — 4627127864542."));
            // This glue has a zero constant pipe norm of kind ByThickness, so its pipe figure
            // comes from this table. The pairs are insulation thickness and, per the comment
            // above, metres of tube glued per litre. They run by rising thickness with falling
            // yield, for example 13 → 130 and 32 → 40.
            ruGlue.ThicknessTable = Steps(6, 190, 9, 170, 13, 130, 19, 90, 25, 60, 32, 40);
            // Set on the same instance before it is added to Types. AddOutdoor later finds this
            // instance by id and clones it for the outdoor complex.
            ruGlue.ThicknessTableInverse = true;
            c.Types.Add(ruGlue);

            // Прайс РТК: СТ-СК 50 м, EAN 4627127865044.
            c.Types.Add(Ins("bz-ruflex-tape", "bz-ruflex", true, "Лента самоклеящаяся РУ-ФЛЕКС СТ-СК 3×50 мм", "м", 1,
                "РУ-ФЛЕКС СТ-СК", "4627127865044", "ООО «РТК»", new[] { 15d },
                new[] { Pipes(NmBase.TapeFormula, 1.1) },
                new NmBasis(Src, "У РУ-ФЛЕКС нормы расхода ленты нет (лента «в большинстве случаев» не обязательна) — " +
                    "формула K-FLEX.")));

            // ===== Energoflex — EURO по стали ==============================================

            c.Complexes.Add(Complex("bz-energoflex", NmComplexKind.Insulation, false, "Energoflex Super — трубки и рулоны",
                "ООО «РОЛС Изомаркет»", Rule(NmWhere.All, 2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "Energoflex; Энергофлекс"),
                    new NmCondition("Изготовитель", NmOp.Contains, "Energoflex; РОЛС"))));

            // Клей: трубы по формуле, поверхности 0,2 л/м², фитинги 0,0425 л/шт (ГЭСН 26-01-019).
            c.Types.Add(Ins("bz-energo-glue", "bz-energoflex", true, "Клей Energopro", "л", 0.1,
                "Energopro", "EPRADH2/0B", "ООО «РОЛС Изомаркет»", new[] { 0.8, 2.0 },
                new[] { Pipes(NmBase.GlueFormula, 0.54), Ducts(NmBase.Area, 0.2), Pipes(NmBase.Fittings, 0.0425) },
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, табл. 6 и ф. (1), с. 12–13; " +
                    "поверхности 0,2 л/м²; фитинги и арматура 0,425 л на 10 шт (ГЭСН 26-01-019)."),
                new NmBasis(Fix, "Формула в документе предполагает стык каждый метр, таблицы — раз на " +
                    "2 м. Берётся ℓ = длина трубки: совпадает с таблицами."),
                new NmBasis(Src, "Код — сайт ROLS ISOMARKET: 2,0 л — EPRADH2/0B, 0,8 л — EPRADH0/8B.")));

            // Лента: поверхности 2,6 м/м² (ГЭСН 26-01-018), фитинги 4,42 м/шт.
            c.Types.Add(Ins("bz-energo-tape", "bz-energoflex", true, "Лента армированная самоклеящаяся Energopro 48 мм, серая", "м", 1,
                "Energopro", "EPRL04850ARSKGR", "ООО «РОЛС Изомаркет»", new[] { 50d },
                new[] { Pipes(NmBase.TapeFormula, 1.1), Ducts(NmBase.Area, 2.6), Pipes(NmBase.Fittings, 4.42) },
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, табл. 7, с. 13; поверхности 26 м " +
                    "на 10 м² (ГЭСН 26-01-018); фитинги 44,2 м на 10 шт.")));

            // The diluent rounds to 0.01 l, finer than the glue and tape of the same complex. It
            // has three separate rates: per metre of pipe, per m² of duct and per pipe fitting.
            c.Types.Add(Ins("bz-energo-diluent", "bz-energoflex", true, "Разбавитель Energopro", "л", 0.01,
                "Energopro", "EPRDIL1/0B", "ООО «РОЛС Изомаркет»", new[] { 1.0 },
                new[] { Pipes(NmBase.Length, 0.002), Ducts(NmBase.Area, 0.0057), Pipes(NmBase.Fittings, 0.0096) },
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, с. 14 (ГЭСН 26-01-017).")));

            // ===== Thermaflex — Flexy Air по стали ========================================

            c.Complexes.Add(Complex("bz-thermaflex", NmComplexKind.Insulation, false, "Thermaflex — трубки и листы",
                "ООО «Термафлекс Изоляция+»", Rule(NmWhere.All, 2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "Thermaflex; Термафлекс"),
                    new NmCondition("Изготовитель", NmOp.Contains, "Thermaflex; Термафлекс"))));

            // Клей на трубах — по таблице толщин; на воздуховодах 0,1 л/м².
            var thermaGlue = Ins("bz-thermaflex-glue", "bz-thermaflex", true, "Клей ТермаЭКО", "л", 0.1,
                "ТермаЭКО", "", "ООО «Термафлекс Изоляция+»", new[] { 1.0, 3.0 },
                new[] { Pipes(NmBase.Length, 0, NmNormKind.ByThickness), Ducts(NmBase.Area, 0.1) },
                new NmBasis(Maker, "Thermaflex, руководство по монтажу теплоизоляции (2022), с. 7; каталог " +
                    "ТермаРУ 2026, с. 28."),
                new NmBasis(Src, "Код изготовитель не публикует."));
            // Same thickness-table pattern as the other glue: six pairs from 6 to 30 with yields
            // falling from 150 to 30, marked inverse just below. AddOutdoor clones nothing from
            // this complex, so the table exists on this one type only.
            thermaGlue.ThicknessTable = Steps(6, 150, 9, 120, 13, 100, 20, 70, 25, 50, 30, 30);
            thermaGlue.ThicknessTableInverse = true;
            c.Types.Add(thermaGlue);

            // Краска для защиты от ультрафиолета на улице — не более 0,4 л/м²; выключено.
            var thermaPaint = Ins("bz-thermaflex-paint", "bz-thermaflex", true, "Краска-покрытие Vioterm Finish", "л",
                0.1, "VIOTERM FINISH 99, ТУ 20.59.50-007-46366385-2017", "", "ООО СП «ВЕРНИЧЕ ДЕКОР»", new[] { 2.5 },
                new[] { Pipes(NmBase.Area, 0.4), Ducts(NmBase.Area, 0.4) },
                new NmBasis(Maker, "Thermaflex, каталог ТермаРУ 2026 — не более 0,4 л/м² в 2–3 слоя, " +
                    "обновлять раз в 5 лет; ведро 2,5 л."),
                new NmBasis(Src, "Изготовитель и ТУ — свидетельство о госрегистрации; Thermaflex краску " +
                    "перепродаёт. Код изготовитель не публикует."),
                new NmBasis(Src, "Защита от ультрафиолета на открытом воздухе; ТермаРУ Прайм на улице " +
                    "можно не защищать. Выключено: включайте, если изоляция на улице окрашивается."));
            // Like the other outdoor paint, it is built enabled and then switched off, so it sits
            // in the complex but starts off. Its norm is 0.4 l/m² on both pipes and ducts.
            thermaPaint.Enabled = false;
            c.Types.Add(thermaPaint);

            // ===== ТИЗОЛ — EURO-ШЕЛЛ по стали =============================================

            c.Complexes.Add(Complex("bz-tizol-cyl", NmComplexKind.Insulation, true, "ТИЗОЛ — цилиндры EURO-ШЕЛЛ",
                "АО «ТИЗОЛ»", Rule(NmWhere.Pipes, 1, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "EURO-ШЕЛЛ; EURO-SHELL"),
                    new NmCondition("Изготовитель", NmOp.Contains, "ТИЗОЛ"))));

            // Проклейка продольных и кольцевых стыков цилиндров по 1 м — формула ленты при ℓ = 1 м.
            c.Types.Add(Ins("bz-tizol-lams", "bz-tizol-cyl", true, "Лента алюминиевая самоклеящаяся ЛАМС", "м",
                1, "ЛАМС, ТУ 2245-074-04696843-2001", "", "АО «Завод ЛИТ»", new[] { 50d },
                new[] { Pipes(NmBase.TapeFormula, 1.0) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, с. 31, 35 — проклейка " +
                    "продольных и кольцевых стыков фольгированных цилиндров; норма в метрах не дана."),
                new NmBasis(Src, "ТИЗОЛ ленту не выпускает («по желанию заказчика»); ТУ 2245-074-04696843-2001 — " +
                    "АО «Завод ЛИТ» (по коду ОКПО в ТУ)."),
                new NmBasis(Src, "Геометрия стыков: цилиндры по 1 м (АТР-01).")));

            // Хомуты с шагом не более 300 мм: 3,4 шт на 1 м.
            c.Types.Add(Ins("bz-tizol-clamp", "bz-tizol-cyl", true, "Хомут из ленты 0,7×20 мм", "шт", 1,
                "лента 0,7×20 ГОСТ 3560-73", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 3.4) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, с. 30–31 — хомуты с шагом не " +
                    "более 300 мм; на каждый сегмент отвода — не менее одного."),
                new NmBasis(Src, "3,4 шт/м = 1 / 0,3 м с округлением.")));

            // ===== РОКВУЛ — цилиндры с фольгой по стали ==================================

            c.Complexes.Add(Complex("bz-rw-cyl", NmComplexKind.Insulation, false, "РОКВУЛ — цилиндры с фольгой",
                "ООО «РОКВУЛ»", Rule(NmWhere.Pipes, 1, NmMatch.All,
                    new NmCondition("Имя типа", NmOp.Contains, "ROCKWOOL; РОКВУЛ"),
                    new NmCondition("Имя типа", NmOp.Contains, "Кф; фольг"))));

            // Проклейка стыков цилиндров по 1 м — формула ленты при ℓ = 1 м.
            c.Types.Add(Ins("bz-rw-las50", "bz-rw-cyl", true, "Лента алюминиевая самоклеящаяся ЛАС 50 мм", "м", 1,
                "ЛАС, ТУ 2245-001-76523539-2005", "70119", "ООО «РОКВУЛ»", new[] { 50d },
                new[] { Pipes(NmBase.TapeFormula, 1.0) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37: ЛАС 50 — 1,6 м " +
                    "на 1 м для цилиндра 108×39 (совпадает с формулой при ℓ = 1 м)."),
                new NmBasis(Src, "Код 70119 — по данным дистрибьютора, на rwl.ru кодов нет.")));

            // Бандаж ЛС-1: два на 1 м цилиндра.
            c.Types.Add(RwBand("bz-rw-band", "bz-rw-cyl"));

            // Пряжка — по одной на бандаж.
            c.Types.Add(RwBuckle("bz-rw-buckle", "bz-rw-cyl"));

            // ===== РОКВУЛ + РОКФАЙЕР — ВАЙРЕД МАТ 105 по стали ==========================

            c.Complexes.Add(Complex("bz-rw-fire", NmComplexKind.FireProtection, true, "РОКВУЛ — ВАЙРЕД МАТ 105",
                "ООО «РОКВУЛ»", new NmRule { Where = NmWhere.Ducts, SmokeOnly = false, TubeLengthM = 0,
                    Conditions = { TypeName("ВАЙРЕД; WIRED") } }));

            // Штифты и шайбы — не менее 9 шт/м².
            c.Types.Add(Ins("bz-rw-pin", "bz-rw-fire", true, "Штифт приварной CT/WP2 2×32 мм", "шт", 1,
                "TERMOCLIP CT/WP2, СТО 72746455-3.9.46-2024", "128831", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 9) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 18, 37; РОКФАЙЕР (07.2024), с. 24 и табл. 5 — не менее 9 шт/м², шаг ≤ 350 мм."),
                new NmBasis(Src, "Длина по толщине мата: 25→32, 30→42, 40→51, 50–60→63, 70→76 мм; коды 128831…128835."),
                new NmBasis(Src, TermoclipBasis)));
            // One washer per pin: both use 9 per m² of duct area. The basis repeats the shared
            // fastener text word for word and adds the zinc-coated code, so an edit to the shared
            // fastener-basis constant does not reach this entry by itself.
            c.Types.Add(Ins("bz-rw-washer", "bz-rw-fire", true, "Шайба блокирующая PW2, Ø38 мм", "шт", 1,
                "TERMOCLIP PW2, СТО 72746455-3.9.46-2024", "128780", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 9) },
                new NmBasis(Maker, "РОКВУЛ, каталог 11.2025, с. 37 — по числу штифтов."),
                new NmBasis(Src, "Крепёж РОКВУЛ не выпускает — в его спецификации графа «Завод-изготовитель» у штифтов, шайб и лент пустая. " +
                    "Изготовитель — TERMOCLIP, с 2024 года марка ТЕХНОНИКОЛЬ; коды — ЕКН ТЕХНОНИКОЛЬ (техлисты 04.2026). " +
                    "В каталоге РОКВУЛ ТУ указаны с ошибкой: штифты и шайбы — ТУ 5285-021-14174198-2011, лента ЛС — ТУ 5285-023-14174198-2011. " +
                    "Оцинкованная PW2 Zn — 128782.")));
            // Tying wire for mat joints at 3.5 m per m² of duct. No maker, code or pack sizes are
            // filled, only the quantity norm.
            c.Types.Add(Ins("bz-rw-wire", "bz-rw-fire", true, "Проволока вязальная Ø1,2 мм", "м", 1,
                "1,2-О-Ч ГОСТ 3282-74", "", "", new double[0],
                new[] { Ducts(NmBase.Area, 3.5) },
                new NmBasis(Maker, "РОКВУЛ, каталог 11.2025, с. 37 — провязка стыков матов.")));
            // Wider tape for foil-faced mats at 2.5 m per m² of duct surface, in 50 m packs.
            c.Types.Add(Ins("bz-rw-las100", "bz-rw-fire", true, "Лента алюминиевая самоклеящаяся ЛАС 100 мм", "м", 1,
                "ЛАС, ТУ 2245-001-76523539-2005", "68626", "ООО «РОКВУЛ»", new[] { 50d },
                new[] { Ducts(NmBase.Area, 2.5) },
                new NmBasis(Maker, "РОКВУЛ, каталог 11.2025, с. 37 (в каталоге 07.2024 — 2,0 м/м²); для матов с фольгой."),
                new NmBasis(Src, "Код 68626 — по данным дистрибьютора.")));
            // Другие варианты крепления — выключены.
            var mikCd = Ins("bz-rw-cdpwp", "bz-rw-fire", false, "Приварной элемент CD/PWP 2.7 ISOL-25", "шт", 1,
                "TERMOCLIP CD/PWP 2.7 ISOL, СТО 72746455-3.9.46-2024", "128798", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 9) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37, вариант 2 — 9 шт/м²."),
                new NmBasis(Src, "Другой вариант крепления — вместо штифтов CT/WP2 и шайб PW2: выключите их и включите эти позиции."),
                new NmBasis(Src, TermoclipBasis));
            // First item of an alternative fastening set. These types are created with enabled
            // false and set false again before being added, so they start off. Nothing here turns
            // the default pins and washers off when these are turned on; the basis text leaves
            // that switch to the user.
            mikCd.Enabled = false; c.Types.Add(mikCd);
            var mikBand = Mass(Ins("bz-rw-ls25", "bz-rw-fire", false, "Лента стальная бандажная перфорированная ЛС-1 25×0,9 мм", "м", 1,
                "TERMOCLIP ЛС1 25×0,9, ТУ 5285-023-14174198-2011", "125173", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 3) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37, вариант 3 — 3 м/м², бандажи с шагом 500 мм (РОКФАЙЕР 07.2024, рис. 4)."),
                new NmBasis(Src, "Другой вариант крепления — вместо штифтов CT/WP2 и шайб PW2: выключите их и включите эти позиции."),
                new NmBasis(Src, TermoclipBasis)), 0.154);
            // The band is counted at 3 m per m² of duct, and Mass stores 0.154 on the type. Like
            // the rest of the set, it starts off.
            mikBand.Enabled = false; c.Types.Add(mikBand);
            var mikBolt = Mass(Ins("bz-rw-bolt", "bz-rw-fire", false, "Болт М8", "шт", 1, "ГОСТ 7798-70", "", "", new double[0],
                new[] { Ducts(NmBase.Area, 1.0) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37, вариант 3 — 1 шт/м², стяжка бандажей ЛС-1."),
                new NmBasis(Src, "Другой вариант крепления — вместо штифтов CT/WP2 и шайб PW2: выключите их и включите эти позиции.")), 0.017);
            // Bolts, nuts and washers of the same set are counted per m² of duct at 1, 1 and 2,
            // each with its own Mass value (0.017, 0.0055, 0.0017). All three start off together
            // with the band.
            mikBolt.Enabled = false; c.Types.Add(mikBolt);
            var mikNut = Mass(Ins("bz-rw-nut", "bz-rw-fire", false, "Гайка М8", "шт", 1, "ГОСТ 5915-70", "", "", new double[0],
                new[] { Ducts(NmBase.Area, 1.0) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37, вариант 3 — 1 шт/м²."),
                new NmBasis(Src, "Другой вариант крепления — вместо штифтов CT/WP2 и шайб PW2: выключите их и включите эти позиции.")), 0.0055);
            mikNut.Enabled = false; c.Types.Add(mikNut);
            var mikWasher = Mass(Ins("bz-rw-washer8", "bz-rw-fire", false, "Шайба 8", "шт", 1, "ГОСТ 11371-78", "", "", new double[0],
                new[] { Ducts(NmBase.Area, 2.0) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37, вариант 3 — 2 шт/м²."),
                new NmBasis(Src, "Другой вариант крепления — вместо штифтов CT/WP2 и шайб PW2: выключите их и включите эти позиции.")), 0.0017);
            mikWasher.Enabled = false; c.Types.Add(mikWasher);

            // ===== МиК-Изол — ОБМ-Вент по стали ===========================================

            c.Complexes.Add(Complex("bz-mik", NmComplexKind.FireProtection, false, "МиК-Изол — ОБМ-Вент",
                "ООО «ВЗТМ»", new NmRule { Where = NmWhere.Ducts, TubeLengthM = 0,
                    Conditions = { TypeName("ОБМ") } }));

            // Расход покрытия — по пределу огнестойкости.
            var mikPaint = Ins("bz-mik-expert", "bz-mik", true, "Покрытие огнезащитное Expert Standart", "кг", 0.1,
                "Expert Standart, ТУ 2262-001-38653408-2014", "", "ООО «ВЗТМ» (МиК-Изол)", new[] { 25.0 },
                new[] { Ducts(NmBase.Area, 0, NmNormKind.ByFireRating) },
                new NmBasis(Maker, "МиК-Изол, АТР «Огнезащита воздуховодов», табл. 1, с. 15 — по пределу огнестойкости; потери при механическом нанесении до 20 %."));
            // The fire coating uses ByFireRating with a zero constant, so its rate comes from this
            // table: pairs of fire-resistance rating and kg per m², six rows from 30 to 180 with
            // rising rates. The losses of up to 20% for machine application appear only in the
            // basis; Ins sets no ReservePercent.
            mikPaint.FireRatingTable = Steps(30, 0.6, 60, 0.8, 90, 1.2, 120, 1.8, 150, 2.0, 180, 2.4);
            c.Types.Add(mikPaint);
            // Joint tape for the mats at 2 m per m² of duct. Mark and code are left empty.
            c.Types.Add(Ins("bz-mik-tape", "bz-mik", true, "Лента алюминиевая самоклеящаяся 50 мм", "м", 1,
                "", "", "ООО «ВЗТМ» (МиК-Изол)", new double[0],
                new[] { Ducts(NmBase.Area, 2.0) },
                new NmBasis(Maker, "МиК-Изол, АТР «Огнезащита воздуховодов», с. 16, 22, 26 и спецификация на с. 60 — 2 м на 1 м² (проклейка стыков матов).")));

            // ===== ТИЗОЛ — ЕТ ВЕНТ по стали ================================================

            c.Complexes.Add(Complex("bz-tizol-fire", NmComplexKind.FireProtection, false, "ТИЗОЛ — ЕТ ВЕНТ",
                "АО «ТИЗОЛ»", new NmRule { Where = NmWhere.Ducts, TubeLengthM = 0,
                    Conditions = { TypeName("МБОР; ЕТ ВЕНТ") } }));

            // Расход состава — по классу EI.
            var tizolPaint = Ins("bz-tizol-plazas", "bz-tizol-fire", true, "Состав термостойкий клеящий «Плазас»", "кг",
                0.1, "«Плазас», ТУ 23.99.19-013-08621635-2020", "", "АО «ТИЗОЛ»", new[] { 15.0, 45.0 },
                new[] { Ducts(NmBase.Area, 0, NmNormKind.ByFireRating) },
                new NmBasis(Maker, "ТИЗОЛ, ТР 48588528-ВП-24 (27.06.2024), табл. 10, с. 11 — не менее, по классу EI."));
            // Four rows: 90 and 180 carry the same 2.8 kg/m², and no row lies between them.
            tizolPaint.FireRatingTable = Steps(30, 0.7, 60, 1.12, 90, 2.8, 180, 2.8);
            c.Types.Add(tizolPaint);
        }
        /// <summary>
        /// Off and Mass change the type passed in and return that same instance. This lets them
        /// wrap an Ins or CopyOf call inline; neither makes a copy.
        /// </summary>
        private static NmType Off(NmType type) { type.Enabled = false; return type; }
        private static NmType Mass(NmType type, double mass) { type.Mass = mass; return type; }

        /// <summary>Копия позиции для другого комплекта — из неё же, с заменой комплекта.</summary>
        private static NmType CopyOf(NmCatalog c, string sourceId, string id, string complexId)
        {
            // Clones an already added type under a new id and moves the clone to another complex.
            // The source must be in c.Types by now, which is why the outdoor and jacketed builders
            // call it only after the base types exist. The source keeps its own complex id.
            NmType t = c.FindType(sourceId).Clone(id);
            // Only ComplexId is replaced after Clone, so the copy keeps whatever name, norms and
            // basis Clone gives it.
            t.ComplexId = complexId;
            return t;
        }

        /// <summary>
        /// Places a complex just before its base complex in the Complexes list, so the variant
        /// appears ahead of the one it extends. The base must already be present. The index is
        /// found at call time, so a later insertion before the same base lands between the earlier
        /// insertion and the base.
        /// </summary>
        private static void InsertBefore(NmCatalog c, string baseId, NmComplex complex) =>
            c.Complexes.Insert(c.Complexes.IndexOf(c.FindComplex(baseId)), complex);

        /// <summary>Условие по имени типа для изоляции в металлическом кожухе.</summary>
        private static NmCondition Jacket() =>
            TypeName("кожух; оцинк; металл");

        /// <summary>Формула покровного материала Energopack TK: 1,2·[0,05 + π·Dиз] на 1 м
        /// трубопровода = 1,2 × площадь + 0,06 × длина, на воздуховоде — площадь × 1,1.</summary>
        private static NmNorm[] Covering() =>
            new[] { Pipes(NmBase.Area, 1.2), Pipes(NmBase.Length, 0.06), Ducts(NmBase.Area, 1.1) };

        /// <summary>
        /// Band for foil cylinders, used by both the indoor and the jacketed cylinder complexes;
        /// each call builds a separate type with its own id. The norms 2 × area + 0.13 × length
        /// mean two bands per metre, each π·D + 0.065 m long. For a 108 mm pipe with 39 mm
        /// insulation, D = 0.186 m: π·0.186 ≈ 0.584, plus 0.065 gives 0.649, times 2 gives about
        /// 1.30 m per metre, the figure quoted in the basis.
        /// </summary>
        private static NmType RwBand(string id, string complexId) =>
            Mass(Ins(id, complexId, true, "Лента стальная бандажная перфорированная ЛС-1 19×0,5 мм", "м", 1,
                "TERMOCLIP ЛС1 19×0,5, ТУ 5285-023-14174198-2011", "125166", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Pipes(NmBase.Area, 2.0), Pipes(NmBase.Length, 0.13) },
                new NmBasis(Maker, "РОКВУЛ, каталог технической изоляции (11.2025), с. 37 — 1,3 м на 1 м цилиндра 108×39; не менее двух бандажей на цилиндр, шаг не более 500 мм."),
                new NmBasis(Src, "2 бандажа на 1 м по (π·Dиз + 0,065 м нахлёст) — для 108×39 даёт те же 1,3 м/м."),
                new NmBasis(Src, TermoclipBasis)), 0.062);

        /// <summary>
        /// Companion to RwBand at 2 per metre of pipe, one per band. Its rate has to change
        /// whenever the number of bands per metre changes.
        /// </summary>
        private static NmType RwBuckle(string id, string complexId) =>
            Ins(id, complexId, true, "Пряжка для бандажа ЛС-1", "шт", 1, "", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 2.0) },
                new NmBasis(Maker, "РОКВУЛ, рекомендации по тепловой изоляции (2010), табл. П1.3.1, гр. 5 — 20 пряжек на 10 м: по пряжке на бандаж."),
                new NmBasis(Src, "У TERMOCLIP пряжки к ленте ЛС нет — изготовитель по проекту."));

        // -- Улица: комплекты с покрытием или металлическим кожухом ------------------

        private static void AddOutdoor(NmCatalog c)
        {
            // 1. K-FLEX + AL CLAD.
            InsertBefore(c, "bz-kflex", Complex("bz-kflex-out", NmComplexKind.Insulation, false,
                "K-FLEX + AL CLAD (улица)", "ООО «К-ФЛЕКС»", Rule(NmWhere.All, 1, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "AL CLAD"))));
            // The outdoor complex clones the indoor glue; its tape, roll, rivets and sealant are
            // built fresh because their norms differ. Its rule uses 1 m tubes against 2 m indoors,
            // matching the tube lengths named in the glue basis.
            c.Types.Add(CopyOf(c, "bz-kflex-glue", "bz-kflex-out-glue", "bz-kflex-out"));
            // On pipes the 1.1 factor follows the tape formula with the 1 m tube of this rule. On
            // ducts the 2.6 m per m² is borrowed from another maker's norm, as the basis explains.
            c.Types.Add(Ins("bz-kflex-out-tape", "bz-kflex-out", true, "Лента самоклеящаяся K-FLEX AL CLAD 50 мм", "м", 1,
                "K-FLEX 050-050 AL CLAD", "P85NSAL50050A4W", "ООО «К-ФЛЕКС»", new[] { 50d },
                new[] { Pipes(NmBase.TapeFormula, 1.1), Ducts(NmBase.Area, 2.6) },
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, п. 6.1.13 — швы покрытия AL CLAD " +
                    "проклеивают лентой AL CLAD."),
                new NmBasis(Src, "Нормы у K-FLEX нет — формула ленты (ТР, ф. 10.3.10) при ℓ = 1 м; на " +
                    "воздуховодах 2,6 м/м², как у Energoflex (ГЭСН 26-01-018).")));

            // Рулон покрытия — формула покровного материала; выключено.
            c.Types.Add(Off(Ins("bz-kflex-out-roll", "bz-kflex-out", true, "Покрытие K-FLEX AL CLAD, рулон 1000 мм", "м²",
                0.1, "K-FLEX 1000-25 AL CLAD, 280 мкм", "85LA0L25100CL", "ООО «К-ФЛЕКС»", new[] { 25.0 },
                Covering(),
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, п. 5.1.9 — на открытом воздухе предусматривают покрытие AL CLAD, IN CLAD, WHITE CLAD или FUTUREFLEX; нахлёст не менее 30 мм (п. 6.1.13)."),
                new NmBasis(Src, "Нормы у K-FLEX нет. Расход — формула покровного материала Energopack TK (рекомендации НИУ МГСУ, разд. 10.2.3): " +
                    "1,2·[0,05 + π·Dиз] м² на 1 м = 1,2 × площадь изоляции + 0,06 × длина. На воздуховодах — площадь × 1,1 (нахлёст 40–50 мм)."),
                new NmBasis(Src, FactoryCovering))));

            // Заклёпки K-PACK — 20 шт на 1 м² изолируемой поверхности.
            c.Types.Add(Ins("bz-kflex-out-kpack", "bz-kflex-out", true, "Заклёпка пластиковая K-PACK, серая", "шт", 1,
                "K-PACK", "850CH020001", "ООО «К-ФЛЕКС»", new[] { 1000.0 },
                new[] { Pipes(NmBase.Area, 20), Ducts(NmBase.Area, 20) },
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, п. 6.1.14 — 20 шт на 1 м² изолируемой " +
                    "поверхности, шаг 10–15 см по длине и 25 см по окружности; упаковка 1000 шт."),
                new NmBasis(Src, "Код — по данным дистрибьюторов; белые — 850CH020003.")));

            // Герметик — 8 мл на 1 м шва.
            var kflexOutSealant = Ins("bz-kflex-out-sealant", "bz-kflex-out", true, "Герметик силиконовый SIMSON ISR 70-10 Cristal, прозрачный", "л",
                0.01, "SIMSON ISR 70-10 Cristal", "RX017378", "Bostik", new double[0],
                new[] { Pipes(NmBase.TapeFormula, 0.008), Ducts(NmBase.Area, 0.021) },
                new NmBasis(Maker, "K-FLEX, ТР 12324-ТИ.2008, п. 7.6.1 — 8 мл на 1 м шва; только на " +
                    "открытом воздухе. Для IN CLAD — k-MASTIC 55."),
                new NmBasis(Src, "Длина швов — как у ленты: на трубах формула ленты, на воздуховодах " +
                    "2,6 м/м². Картридж 290 мл; код RX017378 — под ним герметик поставляет ООО «К-ФЛЕКС»."));
            // The sealant's pipe norm uses the tape-formula base with 0.008: seam length taken
            // equal to the tape length, times 8 ml per metre. On ducts 0.021 l/m² is 2.6 m of seam
            // × 0.008 l ≈ 0.0208, rounded.
            c.Types.Add(kflexOutSealant);

            // 2. Energoflex + Energopack TK.
            InsertBefore(c, "bz-energoflex", Complex("bz-energoflex-out", NmComplexKind.Insulation, false,
                "Energoflex + Energopack TK (улица)", "ООО «РОЛС Изомаркет»", Rule(NmWhere.All, 2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "Energopack; Энергопак"))));
            // Glue, tape and diluent are cloned from the indoor complex, including their fitting
            // norms. This outdoor rule keeps the 2 m tube length of the indoor one.
            c.Types.Add(CopyOf(c, "bz-energo-glue", "bz-energoflex-out-glue", "bz-energoflex-out"));
            c.Types.Add(CopyOf(c, "bz-energo-tape", "bz-energoflex-out-tape", "bz-energoflex-out"));
            c.Types.Add(CopyOf(c, "bz-energo-diluent", "bz-energoflex-out-diluent", "bz-energoflex-out"));
            // The covering roll here is not wrapped in Off, so it is on by default. The two other
            // covering rolls carry the FactoryCovering note and start off.
            c.Types.Add(Ins("bz-energoflex-out-roll", "bz-energoflex-out", true, "Материал покровный Energopack TK 35 мкм, рулон 1000 мм", "м²",
                0.1, "Energopack TK, ТУ 5763-009-59705109", "EPKR125TK35", "ООО «РОЛС Изомаркет»", new[] { 25.0 },
                Covering(),
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, п. 5.1.6, 5.2.16 — на открытом воздухе изделия без покрытия защищают покровным слоем; нахлёст 40–50 мм; для улицы — фольга 35 мкм."),
                new NmBasis(Maker, CoveringBasis),
                new NmBasis(Src, "Код — сайт ROLS ISOMARKET; самоклеящийся — EPKR125TKSK35.")));
            // Лента для швов покровного материала не обязательна — выключено.
            var tkTape = Ins("bz-energoflex-out-tktape", "bz-energoflex-out", true, "Лента самоклеящаяся Energopack TK SK 35 мкм, 50 мм", "м",
                1, "Energopack TK SK", "EPKL5025TKSK35", "ООО «РОЛС Изомаркет»", new[] { 25.0 },
                new[] { Pipes(NmBase.Area, 1.1), Pipes(NmBase.Length, 1.1) },
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, п. 5.2.16 — швы покровного материала «могут быть дополнительно проклеены» лентой Energopack TK."),
                new NmBasis(Src, "Нормы нет: продольный шов и поперечный стык рулона на 1 м — 1,1·[1 + π·Dиз]. Выключено — лента не обязательна."));
            // Built with true and then wrapped in Off, so the optional seam tape starts off. Its
            // norms 1.1 × area + 1.1 × length expand 1.1·(1 + π·D) per metre.
            c.Types.Add(Off(tkTape));
            // Герметик — ф. (3): 0,025 л × длина + 0,025 л × площадь + 0,1105 л × фитинги.
            var energoOutSealant = Ins("bz-energoflex-out-sealant", "bz-energoflex-out", true, "Герметик силиконовый однокомпонентный, стойкий к УФ, −40…+100 °C", "л",
                0.01, "", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 0.025), Pipes(NmBase.Area, 0.025), Pipes(NmBase.Fittings, 0.1105), Ducts(NmBase.Area, 0.065) },
                new NmBasis(Maker, "Energoflex, рекомендации НИУ МГСУ, п. 8.4, ф. (3): 25·[1 + π·Dиз] мл на 1 м = 0,025 л × длина + 0,025 л × площадь; поверхности 650 мл на 10 м², фитинги 1105 мл на 10 шт. Только на открытом воздухе."),
                new NmBasis(Src, "Своего герметика у ROLS ISOMARKET нет — сторонний силиконовый кислотного отверждения; марку укажите по проекту."));
            // The norms expand 25·(1 + π·D) ml per metre into 0.025 l per metre of length plus
            // 0.025 l per m² of area, with 0.1105 l per fitting and 0.065 l/m² on ducts. For D =
            // 0.05 m: 0.025 + 0.025 × 0.157 ≈ 0.029 l per metre before fittings. Mark, code and
            // maker are left empty.
            c.Types.Add(energoOutSealant);

            // 3. РУ-ФЛЕКС + ПРОМ АЛЮ.
            InsertBefore(c, "bz-ruflex", Complex("bz-ruflex-out", NmComplexKind.Insulation, false,
                "РУ-ФЛЕКС + ПРОМ АЛЮ (улица)", "ООО «РТК»", Rule(NmWhere.All, 1, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "ПРОМ АЛЮ"))));
            // Glue cloned from the indoor complex, whose thickness table and inverse flag were set
            // before it was added. This outdoor rule uses 1 m tubes.
            c.Types.Add(CopyOf(c, "bz-ruflex-glue", "bz-ruflex-out-glue", "bz-ruflex-out"));
            c.Types.Add(Ins("bz-ruflex-out-tape", "bz-ruflex-out", true, "Лента самоклеящаяся РУ-ФЛЕКС ПРОМ АЛЮ-СК 50 мм", "м", 1,
                "ПРОМ АЛЮ-СК 050-050", "00000014196", "ООО «РТК»", new double[0],
                new[] { Pipes(NmBase.TapeFormula, 1.1), Ducts(NmBase.Area, 2.6) },
                new NmBasis(Maker, "РУ-ФЛЕКС, альбом технических решений (ред. В-IX, 2025), п. 3.2.6, 4.4.6 — лента ПРОМ АЛЮ для швов покрытия ПРОМ АЛЮ."),
                new NmBasis(Src, "Нормы нет — формула ленты K-FLEX при ℓ = 1 м (трубки СТ ПРОМ АЛЮ — 1 м); на воздуховодах 2,6 м/м²."),
                new NmBasis(Src, "Код 1С — по данным дистрибьютора. В прайсе РТК от 01.01.2026 ленты нет, у дистрибьюторов отмечена как снятая с производства — замену уточните у РТК.")));

            // Покрытие — ПВХ/фольга/ПЭТ, 300 мкм, для открытого воздуха; выключено.
            c.Types.Add(Off(Ins("bz-ruflex-out-roll", "bz-ruflex-out", true, "Покрытие РУ-ФЛЕКС ПРОМ АЛЮ 1200-025", "м²",
                0.1, "ПРОМ АЛЮ 1200-025", "4656760844505", "ООО «РТК»", new double[0],
                Covering(),
                new NmBasis(Maker, "РУ-ФЛЕКС, каталог, с. 17 — ПВХ + фольга + ПЭТ, 300 мкм, для открытого воздуха."),
                new NmBasis(Src, "Нормы нет. Расход — формула покровного материала Energopack TK (рекомендации НИУ МГСУ, разд. 10.2.3): " +
                    "1,2·[0,05 + π·Dиз] м² на 1 м = 1,2 × площадь изоляции + 0,06 × длина. На воздуховодах — площадь × 1,1 (нахлёст 40–50 мм). Код (EAN) — прайс ООО «РТК» от 01.01.2026."),
                new NmBasis(Src, FactoryCovering))));

            // Герметик — расход как у K-FLEX: 8 мл на 1 м шва.
            c.Types.Add(Ins("bz-ruflex-out-sealant", "bz-ruflex-out", true, "Герметик теплоизоляционный РУ-ФЛЕКС, прозрачный", "л",
                0.01, "РУ-ФЛЕКС", "4627127864849", "ООО «РТК»", new double[0],
                new[] { Pipes(NmBase.TapeFormula, 0.008), Ducts(NmBase.Area, 0.021) },
                new NmBasis(Maker, "РУ-ФЛЕКС, альбом технических решений, п. 4.4.6 — швы покрытий ПРОМ АЛЮ и ПРОМ ПОЛИМЕР на открытом воздухе герметизируют."),
                new NmBasis(Src, "Нормы нет — 8 мл на 1 м шва, как у K-FLEX (ТР 12324, п. 7.6.1). Картридж 290 мл. Код (EAN) — прозрачный, у чёрного — 4657798506632.")));

            // 4. РОКВУЛ — цилиндры + металлический кожух.
            InsertBefore(c, "bz-rw-cyl", Complex("bz-rw-out", NmComplexKind.Insulation, false,
                "РОКВУЛ — цилиндры + металлический кожух (улица)", "ООО «РОКВУЛ»", Rule(NmWhere.Pipes, 1, NmMatch.All,
                    new NmCondition("Имя типа", NmOp.Contains, "ROCKWOOL; РОКВУЛ"), Jacket())));
            // The foil-tape clone is wrapped in Off, so under a metal jacket the cylinder joints
            // are not taped by default. Bands and buckles come from the same helpers as the indoor
            // complex, under new ids.
            c.Types.Add(Off(CopyOf(c, "bz-rw-las50", "bz-rw-out-las50", "bz-rw-out")));
            c.Types.Add(RwBand("bz-rw-out-band", "bz-rw-out"));
            c.Types.Add(RwBuckle("bz-rw-out-buckle", "bz-rw-out"));
            // Кожух: (π·Dиз + 0,05)·1,03 на 1 м = 1,03 × площадь + 0,0515 × длина.
            c.Types.Add(Ins("bz-rw-out-sheet", "bz-rw-out", true, "Покрытие из оцинкованной стали 0,5 мм", "м²", 0.1,
                "ГОСТ 14918-2020", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 1.03), Pipes(NmBase.Length, 0.0515) },
                new NmBasis(Maker, "РОКВУЛ, рекомендации по тепловой изоляции (2010), табл. П1.3.1, гр. 7 — покрытие на 10 м трубы по Dн × толщина (15×20 → 2,3 м²; 108×50 → 7,2; 273×40 → 12,0)."),
                new NmBasis(Src, "Таблица сводится к (π·Dиз + 0,05)·1,03 м² на 1 м = 1,03 × площадь + 0,0515 × длина.")));
            // Бандаж кожуха: 2·(π·Dиз + 0,1) на 1 м = 2 × площадь + 0,2 × длина.
            c.Types.Add(Ins("bz-rw-out-jband", "bz-rw-out", true, "Лента стальная 0,7×20 мм (бандаж кожуха)", "м", 1,
                "ГОСТ 3560-73", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 2.0), Pipes(NmBase.Length, 0.2) },
                new NmBasis(Maker, "РОКВУЛ, рекомендации по тепловой изоляции (2010), табл. П1.3.1, гр. 9 — бандаж с пряжкой, м на 10 м трубы; винты или бандажи — одно из двух (прим. 2)."),
                new NmBasis(Src, "Таблица сводится к 2·(π·Dиз + 0,1) м на 1 м = 2 × площадь + 0,2 × длина.")));
            // Jacket buckles at 2 per metre, one per jacket band. The band above uses 2 × area +
            // 0.2 × length: two bands per metre, each π·D + 0.1 m long. For D = 0.2 m: 2 × 0.628 +
            // 0.2 ≈ 1.46 m of band per metre.
            c.Types.Add(Ins("bz-rw-out-jbuckle", "bz-rw-out", true, "Пряжка для бандажа кожуха", "шт", 1, "", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 2.0) },
                new NmBasis(Maker, "РОКВУЛ, рекомендации по тепловой изоляции (2010), табл. П1.3.1, прим. 3 — пряжки бандажей кожуха 20 шт на 10 м.")));
            // Винты или бандажи — одно из двух: винты выключены.
            var outScrew = Ins("bz-rw-out-screw", "bz-rw-out", false, "Винт самонарезающий 4×12 мм", "шт", 1, "ГОСТ 10621-80", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 8.0) },
                new NmBasis(Maker, "РОКВУЛ, рекомендации по тепловой изоляции (2010), табл. П1.3.1, гр. 8 — около 8 шт/м до Dиз ≈ 140 мм, 9 — до 175, 10 — до 235, 11 — до 290."),
                new NmBasis(Src, "Винты или бандажи — одно из двух: выключено, по умолчанию кожух на бандажах. Для крупных труб увеличьте норму."));
            // Screws and bands are alternatives for fixing the jacket. The screws are created
            // disabled and disabled again, so bands are the default. Per the basis, the flat 8 per
            // metre suits small diameters and needs raising for larger ones.
            outScrew.Enabled = false; c.Types.Add(outScrew);

            // 5. ТИЗОЛ — EURO-ШЕЛЛ + металлический кожух.
            InsertBefore(c, "bz-tizol-cyl", Complex("bz-tizol-out", NmComplexKind.Insulation, false,
                "ТИЗОЛ — цилиндры + металлический кожух (улица)", "АО «ТИЗОЛ»", Rule(NmWhere.Pipes, 1, NmMatch.All,
                    new NmCondition("Имя типа", NmOp.Contains, "EURO-ШЕЛЛ; EURO-SHELL; ТИЗОЛ"), Jacket())));
            // Foil tape and clamps are cloned from the indoor cylinder complex. Unlike the other
            // jacketed cylinder variant, the tape clone here is not switched off.
            c.Types.Add(CopyOf(c, "bz-tizol-lams", "bz-tizol-out-lams", "bz-tizol-out"));
            c.Types.Add(CopyOf(c, "bz-tizol-clamp", "bz-tizol-out-clamp", "bz-tizol-out"));
            // The sheet norm is area only, 1.17 × area with no length term. Per the Fix basis,
            // bends count through the insulation area on fittings at the straight-run factor.
            c.Types.Add(Ins("bz-tizol-out-sheet", "bz-tizol-out", true, "Покрытие из оцинкованной стали 0,5 мм", "м²", 0.1,
                "ГОСТ 14918-2020", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 1.17) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, прил. 2, табл. П2.3 — на 1 м² покрытия трубопроводов, Dиз до 200 мм: 1,17 м² на прямых участках, 1,94 — на криволинейных."),
                new NmBasis(Fix, "Отводы считаются по площади изоляции на фитинге с коэффициентом прямых участков; при большом числе отводов увеличьте норму.")));
            // Band, buckles and screws of this jacket are counted in kg per m² of insulation area
            // (0.43, 0.05 and 0.017), following the source table, rather than in metres or pieces.
            c.Types.Add(Ins("bz-tizol-out-band", "bz-tizol-out", true, "Лента стальная упаковочная 0,7×20 мм", "кг", 0.1,
                "ГОСТ 3560-73", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 0.43) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, прил. 2, табл. П2.3 — на 1 м² покрытия трубопроводов, Dиз до 200 мм — 0,43 кг/м²; для алюминиевой ленты 0,8×20 — коэффициент 0,4, 0,8×30 — 0,6."),
                new NmBasis(Maker, "Там же, с. 35 — бандажи с шагом 500 мм или винты.")));
            c.Types.Add(Ins("bz-tizol-out-buckle", "bz-tizol-out", true, "Пряжка из оцинкованной стали", "кг", 0.1, "", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 0.05) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, прил. 2, табл. П2.3 — на 1 м² покрытия трубопроводов, Dиз до 200 мм — 0,05 кг/м².")));
            // Винты или бандажи — одно из двух: винты выключены.
            var tizolOutScrew = Ins("bz-tizol-out-screw", "bz-tizol-out", false, "Винты самонарезающие", "кг", 0.01, "ГОСТ 10621-80", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 0.017) },
                new NmBasis(Maker, "ТИЗОЛ, альбом технических решений 2017, прил. 2, табл. П2.3 — на 1 м² покрытия трубопроводов, Dиз до 200 мм — 0,017 кг/м²; шаг 150–200 мм вдоль, 250–300 мм по окружности (с. 35)."),
                new NmBasis(Src, "Винты или бандажи — одно из двух: выключено, по умолчанию кожух на бандажах."));
            // Screws start off because bands are the default fixing here. Turning them on does not
            // turn the band and buckles off.
            tizolOutScrew.Enabled = false; c.Types.Add(tizolOutScrew);
        }

        // -- ТЕХНОНИКОЛЬ — Мат Прошивной ТЕХНО 80 по стали ------------------------------

        internal static void AddTechno(NmCatalog c)
        {
            // Returns at once when the mat complex is already in the catalog, so a repeat call
            // adds neither the complex nor any of its types. The check looks only at the complex
            // id.
            if (c.FindComplex("bz-techno80") != null) return; // уже есть в наборе

            // 1. Мат на трубах: три бандажа на мат 1,2 м —
            //    2,5·(π·Dиз + 0,065) на 1 м = 2,5 × площадь + 0,16 × длина.
            c.Complexes.Add(Complex("bz-techno80", NmComplexKind.Insulation, false, "ТЕХНОНИКОЛЬ — Мат Прошивной ТЕХНО 80",
                "ТехноНИКОЛЬ", Rule(NmWhere.All, 1.2, NmMatch.Any,
                    new NmCondition("Имя типа", NmOp.Contains, "Прошивной ТЕХНО 80; прошивные ТЕХНО 80"))));
            // Three bands per 1.2 m mat gives 2.5 bands per metre, each π·D + 0.065 m long: 2.5 ×
            // area plus 2.5 × 0.065 ≈ 0.16 × length. For D = 0.2 m: 2.5 × 0.628 + 0.16 ≈ 1.73 m
            // per metre. The rule's 1.2 tube length is the mat length.
            c.Types.Add(Mass(Ins("bz-techno80-band", "bz-techno80", true, "Бандаж из ленты упаковочной 0,7×20 мм ГОСТ 3560", "м", 1,
                "ГОСТ 3560-73", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 2.5), Pipes(NmBase.Length, 0.16) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узлы А1.12, А1.13 — бандаж с пряжкой: три бандажа на мат 1200 мм (шаг 500 мм); лента упаковочная 0,7×20 мм ГОСТ 3560, пряжки бандажные по ТУ 36.16.22 (разд. 9.1–9.2)."),
                new NmBasis(Src, "Длина бандажа — окружность по изоляции плюс 65 мм на пряжку, как у цилиндров РОКВУЛ: 2,5·(π·Dиз + 0,065) на 1 м = 2,5 × площадь + 0,16 × длина.")), 0.11));
            // Пряжка — по одной на бандаж.
            c.Types.Add(Ins("bz-techno80-buckle", "bz-techno80", true, "Пряжка бандажная для ленты 0,7×20 мм", "шт", 1,
                "ТУ 36.16.22", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 2.5) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, разд. 9.2 — пряжки бандажные по ТУ 36.16.22 из тонколистовой оцинкованной стали 0,8 мм; по пряжке на каждый бандаж (узлы А1.12, А1.13).")));
            // Подвесы из проволоки с шагом 600 мм: 1,0 × площадь.
            c.Types.Add(Mass(Ins("bz-techno80-hanger", "bz-techno80", true, "Проволока 2,0-О-Ч ГОСТ 3282 (подвесы)", "м", 1,
                "2,0-О-Ч ГОСТ 3282-73", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 1.0) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А1.13 — подвес из проволоки 2,0-О-Ч ГОСТ 3282 с шагом 600 мм по длине трубопровода: два на мат 1200 мм."),
                new NmBasis(Src, "Длину подвеса документы не дают: половина окружности по середине слоя с запасом на скрутку — " +
                    "около 0,6 окружности × 1,67 подвеса на 1 м = 1,0 × площадь.")), 0.025));
            // Сшивка продольного шва и поперечного стыка мата.
            c.Types.Add(Mass(Ins("bz-techno80-stitch", "bz-techno80", true, "Проволока 0,8-О-Ч ГОСТ 3282 (сшивка обкладки)", "м", 1,
                "0,8-О-Ч ГОСТ 3282-73", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 1.1), Pipes(NmBase.Area, 0.85) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узлы А1.12, А1.13, разд. 6.1.1–6.1.2 — края матов в обкладке металлической сеткой сшиваются проволокой 0,8-О-Ч ГОСТ 3282."),
                new NmBasis(Src, "Длину швов документы не дают: продольный шов по длине трубы с запасом 10 % и поперечный стык — " +
                    "окружность на мат 1200 мм (0,85 × площадь).")), 0.004));

            // 2. На воздуховодах — штифты и шайбы, 9 шт/м².
            c.Types.Add(Ins("bz-techno80-pin", "bz-techno80", true, "Штифт приварной TERMOCLIP СТ/WP2", "шт", 1,
                "TERMOCLIP СТ/WP2", "", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 9) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А3.2 — штифт металлический приварной СТ/WP2 Termoclip, не менее 9 шт на 1 м², шаг 300–400 мм."),
                new NmBasis(Maker, "Инструкция по монтажу технической изоляции ТЕХНОНИКОЛЬ, с. 34–35 — шаг не более 350 мм по длине и периметру, отступ от края не более 100 мм; длина штифта — толщина изоляции плюс 2–3 мм."),
                new NmBasis(Src, TermoclipBasis)));
            // Pins and washers are both 9 per m² of duct, one washer per pin. Unlike the fire
            // complex, no codes are filled here.
            c.Types.Add(Ins("bz-techno80-washer", "bz-techno80", true, "Шайба прижимная TERMOCLIP PW2", "шт", 1,
                "TERMOCLIP PW2", "", "TERMOCLIP (ТЕХНОНИКОЛЬ)", new double[0],
                new[] { Ducts(NmBase.Area, 9) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А3.2 — шайба прижимная PW2 Termoclip, по шайбе на каждый штифт."),
                new NmBasis(Src, TermoclipBasis)));
            // 3. Лента для матов с фольгой — выключено.
            c.Types.Add(Off(Ins("bz-techno80-tape", "bz-techno80", true, "Лента алюминиевая самоклеящаяся ЛАС, 50 мм", "м", 1,
                "ЛАС ТУ 1811-054-04696843 / ЛАМС ТУ 2245-074-04696843", "", "", new double[0],
                new[] { Pipes(NmBase.TapeFormula, 1.0), Ducts(NmBase.Area, 2.5) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, разд. 6.1.2, 6.1.4, 9.3 — стыки матов, кашированных фольгой, и места проколов крепежа проклеивают самоклеящейся алюминиевой лентой ЛАС, ЛАМС."),
                new NmBasis(Src, "Норм нет: на трубах — продольный шов и поперечный стык на мат 1200 мм (формула ленты при ℓ = 1,2 м); " +
                    "на воздуховодах 2,5 м на 1 м², как у РОКВУЛ (каталог техизоляции 11.2025, с. 37)."),
                new NmBasis(Src, "Выключено: только для матов с кашировкой фольгой (маркировка Ф, ФА). " +
                    "У матов в обкладке сеткой стыки сшивают проволокой."))));
            // 4. Проволока для сшивки стыков на воздуховодах — 3,5 м на 1 м², выключено.
            c.Types.Add(Off(Mass(Ins("bz-techno80-wire", "bz-techno80", true, "Проволока вязальная Ø 0,9–1,5 мм ГОСТ 3282", "м", 1,
                "ГОСТ 3282-73", "", "", new double[0],
                new[] { Ducts(NmBase.Area, 3.5) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А3.2 — проволока вязальная Ø 0,9–1,5 мм ГОСТ 3282: сшивка стыков прошивных матов на воздуховодах."),
                new NmBasis(Src, "Нормы нет — 3,5 м на 1 м², как у РОКВУЛ для ВАЙРЕД МАТ 105 (каталог техизоляции 11.2025, с. 37). Выключено.")), 0.009)));

            // 5. Мат на трубах в металлическом кожухе: состав мата и позиции кожуха.
            InsertBefore(c, "bz-techno80", Complex("bz-techno80-out", NmComplexKind.Insulation,
                false, "ТЕХНОНИКОЛЬ — Мат Прошивной ТЕХНО 80 + металлический кожух (улица)",
                "ТехноНИКОЛЬ", Rule(NmWhere.Pipes, 1.2, NmMatch.All,
                    new NmCondition("Имя типа", NmOp.Contains, "Прошивной ТЕХНО 80; прошивные ТЕХНО 80"), Jacket())));
            // The pipe types of the mat complex are cloned into the jacketed variant: band,
            // buckle, hanger, stitching wire and tape. The duct-only pins, washers and tying wire
            // are not cloned, since this rule covers pipes only. The tape source was wrapped in
            // Off before its clone was made.
            c.Types.Add(CopyOf(c, "bz-techno80-band", "bz-techno80-out-band", "bz-techno80-out"));
            c.Types.Add(CopyOf(c, "bz-techno80-buckle", "bz-techno80-out-buckle", "bz-techno80-out"));
            c.Types.Add(CopyOf(c, "bz-techno80-hanger", "bz-techno80-out-hanger", "bz-techno80-out"));
            c.Types.Add(CopyOf(c, "bz-techno80-stitch", "bz-techno80-out-stitch", "bz-techno80-out"));
            c.Types.Add(CopyOf(c, "bz-techno80-tape", "bz-techno80-out-tape", "bz-techno80-out"));
            // Кожух: (π·Dиз + 0,05)·1,04 м² на 1 м.
            c.Types.Add(Ins("bz-techno80-out-sheet", "bz-techno80-out", true,
                "Покрытие защитное металлическое из оцинкованной стали 0,5–0,8 мм", "м²", 0.1, "ГОСТ 14918-2020", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 1.04), Pipes(NmBase.Length, 0.05) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А1.30, разд. 6.1.12, 9.1, 10.5 — покрытие из тонколистовой оцинкованной стали; нахлёст 30–40 мм, по окружности узла — 40–50 мм; толщина листа — таблица 9.1 по диаметру изоляции."),
                new NmBasis(Src, "(π·Dиз + 0,05)·1,04 м² на 1 м = 1,04 × площадь + 0,05 × длина.")));
            // Бандаж кожуха — два на лист 1000 мм: 2 × площадь + 0,2 × длина.
            c.Types.Add(Mass(Ins("bz-techno80-out-jband", "bz-techno80-out", true, "Бандаж кожуха из ленты упаковочной 0,7×20 мм ГОСТ 3560", "м", 1, "ГОСТ 3560-73", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 2.0), Pipes(NmBase.Length, 0.2) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А1.30 — крепление покрытия бандажами с пряжкой или замком: два бандажа на лист 1000 мм."),
                new NmBasis(Src, "Длина бандажа — окружность по покрытию плюс 100 мм на пряжку, как у кожуха РОКВУЛ: 2 × площадь + 0,2 × длина.")), 0.11));
            // Jacket buckles at 2 per metre, one per jacket band. The sheet above is 1.04 × area +
            // 0.05 × length, the expansion of (π·D + 0.05)·1.04 with the length term 0.052 rounded
            // to 0.05.
            c.Types.Add(Ins("bz-techno80-out-jbuckle", "bz-techno80-out", true, "Пряжка бандажа кожуха", "шт", 1, "ТУ 36.16.22", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 2.0) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А1.30, разд. 9.2 — по пряжке на бандаж покрытия.")));
            // Крепление кожуха винтами — вариант, выключен.
            var tecScrew = Ins("bz-techno80-out-screw", "bz-techno80-out", false, "Винт самонарезающий 4×12.04.019 ГОСТ 10621", "шт", 1, "ГОСТ 10621-80", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 23.1), Pipes(NmBase.Length, 6.7) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узел А1.30, разд. 6.1.12, 9.8 — крепление покрытия винтами: по поперечному нахлёсту через 40–50 мм по окружности, по продольному шву через 150 мм."),
                new NmBasis(Src, "Количество — расчёт по шагам узла: 1,04 нахлёста на 1 м × окружность / 0,045 + 1 / 0,15. Выключено: вариант «крепление винтами», по умолчанию кожух на бандажах."));
            // Transverse overlaps: 1.04 per metre times circumference over a 0.045 m pitch gives
            // 1.04 / 0.045 ≈ 23.1 screws per m² of area. The longitudinal seam at a 0.15 m pitch
            // adds 1 / 0.15 ≈ 6.7 per metre. For D = 0.2 m: 23.1 × 0.628 + 6.7 ≈ 21 screws per
            // metre. They start off; bands are the default fixing.
            tecScrew.Enabled = false; c.Types.Add(tecScrew);
            // Опорные скобы — только при толщине слоя менее 80 мм, выключено.
            var tecClamp = Ins("bz-techno80-out-clamp", "bz-techno80-out", false, "Скоба опорная из алюминия или оцинкованной стали", "шт", 1, "", "", "", new double[0],
                new[] { Pipes(NmBase.Length, 6.7) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узлы А1.12, А1.13, разд. 6.1.8 — опорные скобы под металлическое покрытие при толщине слоя менее 80 мм, шаг 600 мм."),
                new NmBasis(Src, "Число — расчёт: четыре скобы по сечению (разрез А-А узла А1.12) × 1,67 на 1 м. Выключено: только при толщине слоя менее 80 мм."));
            // Support clamps: 4 per section × 1.67 sections per metre at a 0.6 m pitch ≈ 6.7 per
            // metre. They start off and are meant only for layers thinner than 80 mm.
            tecClamp.Enabled = false; c.Types.Add(tecClamp);
            // Опорные кольца — только при толщине слоя 80 мм и более, выключено.
            var tecRing = Mass(Ins("bz-techno80-out-ring", "bz-techno80-out", false, "Лента стальная горячекатаная 2×30 мм (опорные кольца)", "м", 1, "", "", "", new double[0],
                new[] { Pipes(NmBase.Area, 0.25) },
                new NmBasis(Maker, "ТР 12184-ТИ.2026, узлы А1.12, А1.13, разд. 6.1.9 — опорные кольца из ленты стальной горячекатаной 2×30 мм при толщине слоя 80 мм и более на трубах от 219 мм, шаг 3600 мм."),
                new NmBasis(Src, "Длина — расчёт: окружность по середине слоя × 1 / 3,6 на 1 м. Выключено: только при толщине слоя 80 мм и более.")), 0.47);
            // Support rings start off and are meant for layers of 80 mm and more, so rings and
            // clamps cover opposite thickness ranges; turning on both for one pipe would count two
            // kinds of support. Mass 0.47 is stored on the type.
            tecRing.Enabled = false; c.Types.Add(tecRing);
        }
    }
}
