/*
 * Turns the first wave bundle of a stage into one long marathon stage. Build calls CreatePlan,
 * which strips bosses from the level's waves, measures the lap's step and period, and resets the
 * static state (_powerfulSeq, _remap, _chaosSec). LoopStage, IntroduceExtras, ScheduleBosses and
 * AddFinale then append elements into Plan.Waves through At and Merge, keyed by exact start
 * second. Finish compresses by pace, snaps to a grid, fits delays, caps powerful elements, numbers
 * the waves and attaches marathon data. Because the shared state is static, CreatePlan must run
 * first and two builds must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwarmKit.Marathon.Models;
using SwarmKit.Waves.Models;

namespace SwarmKit.Marathon.Services;

/// <summary>Стадия марафона из стадии открытого уровня: круг её волн до горизонта
/// с ростом числа юнитов (кап в 150 на элемент), добавочные враги ростера,
/// мини- и финальные боссы по расписанию, финальная стадия.</summary>
public static class MarathonBuilder
{
    /// <summary>Босс, завершающий марафон.</summary>
    public const string FinaleLast = "Galios";

    /// <summary>Стат-множитель босса, завершающего марафон.</summary>
    public const float FinaleLastBoost = 3f;

    /// <summary>Награда с мини-босса.</summary>
    public const int BossXpMini = 3;

    /// <summary>Награда с финального босса.</summary>
    public const int BossXpFinal = 5;

    /// <summary>
    /// Caps units times repetitions per element in Units: a round with 5 repetitions may reach 150
    /// / 5 = 30 units, but never fewer than its source count.
    /// </summary>
    const int MaxPerElement = 150;
    /// <summary>
    /// Base fraction of the template element's units that an added roster enemy gets in Cast,
    /// before the health adjustment.
    /// </summary>
    const float ExtraShare = 0.4f;

    /// <summary>Мини-боссы общего цикла.</summary>
    public static readonly string[] MiniBosses =
    {
        "Magmut", "Granpah", "Rhoulder", "Gyalis", "Piraniant", "Osukai",
        "Cycrox", "Golzy", "Zizare", "Gorong", "Shuine", "Loatle", "Chimurian",
        "Arachnyte", "Anatan",
    };

    /// <summary>Финалы, открывающие финальную стадию.</summary>
    public static readonly string[] FinaleOpeners = { "Gharunder", "Aohi", "Oceara", "Yowlar", "Nessla" };
    /// <summary>
    /// Spawned together one StageGap after the openers in AddFinale, two units each.
    /// </summary>
    public static readonly string[] FinaleDuo = { "Tyranak", "Volgon" };

    /// <summary>Финальные боссы: из волн открытого уровня они вычищаются.</summary>
    public static readonly string[] FinalBosses =
    {
        "Gharunder", "Aohi", "Oceara", "Yowlar", "Nessla", "Tyranak", "Volgon",
        "Galios", "GaliosUmbra",
    };

    /// <summary>
    /// Set in CreatePlan to ChaosFromMinutes * 60, clamped to [0, Total / 2]. Remap, IntroduceExtras
    /// and ScheduleBosses all read it as the chaos start.
    /// </summary>
    static int _chaosSec;
    /// <summary>Перестановка существ в линиях, начиная с ChaosFromMinutes.
    /// _remap — имя → имя из той же полосы ХП (единый порядок для всей стадии);
    /// _chaosSec — секунда начала.</summary>
    static Dictionary<string, string> _remap;

    /// <summary>Счётчик равномерного выбора силовых элементов (PickPowerful).</summary>
    static int _powerfulSeq;

    /// <summary>Существа круга по возрастанию ХП, отдельно слабые (&lt;100) и сильные,
    /// группами по 4 переставляются циклическим сдвигом от seed.</summary>
    static Dictionary<string, string> BuildRemap(List<Wave> lap,
        Dictionary<string, int> hp, int seed)
    {
        // Distinct names across rounds and summoners, keeping only those with known health,
        // ordered by health and then ordinal name, so one seed always yields the same mapping.
        var names = lap.SelectMany(w => w.Rounds.Cast<WaveElement>().Concat(w.Summoners))
            .Select(e => e.Tem).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(hp.ContainsKey).OrderBy(t => hp[t]).ThenBy(t => t,
                StringComparer.Ordinal)
            .ToList();
        // Names not in hp, and a last group holding a single name, get no entry, so Remap leaves them
        // unchanged.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // слабые (<100 ХП) и сильные переставляются только между собой
        foreach (var strong in new[] { false, true })
        {
            // The band split uses a fixed 100 HP, not StrongHp.
            var band = names.Where(t => (hp[t] >= 100) == strong).ToList();
            for (var i = 0; i < band.Count; i += 4)
            {
                var c = band.Skip(i).Take(4).ToList();
                if (c.Count < 2) continue;
                // shift lies in 1..Count-1, so no name maps to itself. Seed 5, second group of 4
                // (i = 4): 1 + |5 + 1| % 3 = 1, giving c0→c1, c1→c2, c2→c3, c3→c0.
                var shift = 1 + Math.Abs(seed + i / 4) % (c.Count - 1);
                for (var k = 0; k < c.Count; k++) map[c[k]] = c[(k + shift) % c.Count];
            }
        }
        return map;
    }

    /// <summary>
    /// Swaps a name only at or after the chaos second and only when a remap was built.
    /// </summary>
    static string Remap(string tem, int t) => _remap == null ? tem
        : (t >= _chaosSec && _remap.TryGetValue(tem, out var p) ? p : tem);

    /// <summary>Роль волны — по сдвигу: нарастающее распределение по
    /// дробной части PowerfulShare между вызовами.</summary>
    static bool PickPowerful(MarathonOptions o)
    {
        // The counter is shared by every call in a build and reset in CreatePlan. The result is
        // true when floor(seq * share) rises. With share 0.4 the floors for seq 1..5 are 0, 0, 1,
        // 1, 2, so the 3rd and 5th calls return true: 2 of every 5.
        var share = Math.Clamp(o.PowerfulShare, 0f, 1f);
        _powerfulSeq++;
        return Math.Floor(_powerfulSeq * share) > Math.Floor((_powerfulSeq - 1) * share);
    }

    /// <summary>
    /// Target unit count for an element spawning at second t.
    /// </summary>
    static int Units(int n, int repetitions, int t, MarathonOptions o)
    {
        // Growth is linear in time. With GrowthPerMinute 0.5 at t = 120, the factor is 1 + 1 = 2,
        // times UnitFactor floored at 0.1.
        var factor = (1f + o.GrowthPerMinute * t / 60f) * Math.Max(0.1f, o.UnitFactor);
        // Example: n = 10, repetitions 5, factor 4 gives ceil(40) = 40, capped to max(10, 30) =
        // 30. A factor below 1 can still lower the count under n.
        return Math.Min((int)Math.Ceiling(n * factor),
            Math.Max(n, MaxPerElement / Math.Max(1, repetitions)));
    }

    /// <summary>Копия лапы с явными юнитами, перестановкой и усилением.
    /// Во второй половине стадии и в лавине элементы становятся силовыми
    /// по доле PowerfulShare, если Powerful включён.</summary>
    static Wave Scale(Wave w, int t, MarathonOptions o, int total)
    {
        // Powerful window. Because of the && chains below, PickPowerful is called, and its counter
        // advances, only when o.Powerful is set, the element isn't already powerful and t is in
        // this window. Elements powerful in the source stay powerful whenever o.Powerful is set.
        var powerful = t >= total / 2 || t >= o.RushStart;
        return new Wave
        {
            StartTime = t,
            Rounds = w.Rounds.Select(r => new RoundElement
            {
                Tem = Remap(r.Tem, t), Units = Units(r.Units, r.Repetitions, t, o), Repetitions = r.Repetitions,
                TimeRate = r.TimeRate, Delay = r.Delay, Active = r.Active,
                IsExtra = r.IsExtra,
                Powerful = o.Powerful
                    && (r.Powerful || (powerful && PickPowerful(o))),
            }).ToList(),
            Summoners = w.Summoners.Select(s => new SummonerElement
            {
                Tem = Remap(s.Tem, t), Units = Units(s.Units, 1, t, o), Form = s.Form,
                Radius = s.Radius, Angle = s.Angle, Distance = s.Distance,
                Duration = s.Duration, SpeedMultiplier = s.SpeedMultiplier, Delay = s.Delay,
                Active = s.Active,
                Powerful = o.Powerful
                    && (s.Powerful || (powerful && PickPowerful(o))),
            }).ToList(),
        };
    }

    /// <summary>Тот же строй, что у элемента шаблона, но с новым существом:
    /// юниты подбираются под его ХП. asSummoner — берётся самый многочисленный
    /// призыватель, иначе самый многочисленный раунд.</summary>
    static Wave Cast(Wave template, string tem, int health, bool asSummoner, int t,
        MarathonOptions o, int total)
    {
        // доля от шаблона: больше для слабых, меньше для крепких
        int Scaled(int n) => (int)Math.Max(1f, n * ExtraShare
            * Math.Clamp(60f / health, 0.5f, 2f));
        // Scaled gives weak enemies a larger share. At health 30 the factor is clamp(2) = 2, so
        // 0.8·n; at health 240 it is 0.25 clamped to 0.5, so 0.2·n; the result is never below 1.
        var powerful = t >= total / 2 || t >= o.RushStart;
        var w = new Wave { StartTime = t };
        // When asSummoner is set but the template has no summoners, this is null and the round
        // path below is used.
        var summoner = asSummoner
            ? template.Summoners.OrderByDescending(s => s.Units).FirstOrDefault() : null;
        if (summoner != null)
        {
            w.Summoners.Add(new SummonerElement
            {
                Tem = tem, Units = Units(Scaled(summoner.Units), 1, t, o),
                Delay = summoner.Delay,
                Form = summoner.Form, Radius = summoner.Radius, Angle = summoner.Angle,
                Distance = summoner.Distance, Duration = summoner.Duration,
                SpeedMultiplier = summoner.SpeedMultiplier,
                Powerful = o.Powerful && powerful && PickPowerful(o),
            });
            return w;
        }
        // The round with the most units times repetitions is the template.
        var round = template.Rounds.OrderByDescending(r => r.Units * Math.Max(1, r.Repetitions))
            .FirstOrDefault();
        // Null when the template has neither a usable summoner nor rounds; IntroduceExtras then
        // skips that time.
        if (round == null) return null;
        w.Rounds.Add(new RoundElement
        {
            Tem = tem, Units = Units(Scaled(round.Units), round.Repetitions, t, o),
            Repetitions = round.Repetitions, TimeRate = round.TimeRate, Delay = round.Delay,
            Powerful = o.Powerful && powerful && PickPowerful(o),
        });
        return w;
    }

    /// <summary>
    /// Returns null when there is no bundle or when stripping leaves no waves.
    /// </summary>
    public static StageWaves Build(StageWaves source, MarathonOptions o)
    {
        var bundle = source.Bundles.FirstOrDefault();
        if (bundle == null) return null;
        var plan = CreatePlan(bundle, o);
        if (plan == null) return null;

        // The steps must run in this order. All four append at exact seconds through At, and only
        // Finish snaps and numbers the waves.
        LoopStage(plan);
        IntroduceExtras(plan);
        ScheduleBosses(plan);
        AddFinale(plan);
        return Finish(plan, bundle.Id);
    }

    static Plan CreatePlan(WaveBundle bundle, MarathonOptions o)
    {
        // Reset so that which elements become powerful depends only on this build.
        _powerfulSeq = 0;
        var minis = new HashSet<string>(MiniBosses, StringComparer.OrdinalIgnoreCase);
        var finals = new HashSet<string>(FinalBosses, StringComparer.OrdinalIgnoreCase);
        var present = bundle.Waves.OrderBy(w => w.StartTime)
            .SelectMany(w => w.Rounds.Select(r => r.Tem).Concat(w.Summoners.Select(s => s.Tem)));
        // боссы, которые открытый уровень выставляет сам по таблице его волн
        var ownMinis = present.Where(minis.Contains).Distinct().ToList();
        var ownFinals = present.Where(finals.Contains).Distinct().ToList();

        // Waves that contained only bosses become empty after Strip and are dropped.
        var lap = bundle.Waves.OrderBy(w => w.StartTime).Select(w => Strip(w, minis, finals))
            .Where(w => w.Rounds.Count + w.Summoners.Count > 0).ToList();
        if (lap.Count == 0) return null;

        var starts = lap.Select(w => w.StartTime).Distinct().ToList();
        // Smallest positive gap between distinct start times, or 60 when there is only one. Starts
        // 0, 30, 90 give a step of 30, so Period = 90 + 30 = 120.
        var step = starts.Zip(starts.Skip(1), (a, b) => b - a)
            .Where(d => d > 0).DefaultIfEmpty(60).Min();
        // Horizon runs the loop past the finale. Minutes 30, FinaleStageSeconds 20 and TailMinutes
        // 2 give Total 1800 and Horizon 1800 + 40 + 120 = 1960.
        var total = o.Minutes * 60;
        var stageGap = Math.Max(1, o.FinaleStageSeconds);
        // ХП всех врагов ростера
        var plan = new Plan
        {
            Options = o,
            Hp = MarathonRoster.Generic.ToDictionary(
                r => r.Tem, r => r.Hp, StringComparer.OrdinalIgnoreCase),
            Lap = lap, Step = step, Period = lap[^1].StartTime + step, Total = total,
            StageGap = stageGap,
            Horizon = total + 2 * stageGap + o.TailMinutes * 60,
            OwnMinis = ownMinis, OwnFinals = ownFinals,
        };
        // Without KeepStrong, enemies with roster health at or above StrongHp leave the lap. This
        // needs plan.Hp, so it comes after the plan is created.
        if (!o.KeepStrong)
            plan.Lap = plan.Lap.Select(w => Part(w, tem => !plan.Strong(tem)))
                .Where(w => w.Rounds.Count + w.Summoners.Count > 0).ToList();
        if (plan.Lap.Count == 0) return null;
        // A seed of 0 turns the swap off.
        _remap = o.ShuffleSeed != 0 ? BuildRemap(plan.Lap, plan.Hp, o.ShuffleSeed) : null;
        _chaosSec = Math.Clamp(o.ChaosFromMinutes * 60, 0, total / 2);
        return plan;
    }

    /// <summary>
    /// Per-build state passed between steps; Waves is the growing output, unsorted until Snap.
    /// </summary>
    sealed class Plan
    {
        public MarathonOptions Options { get; init; } = new();
        public Dictionary<string, int> Hp { get; init; } = new();
        public List<Wave> Lap { get; set; } = new();
        public int Step { get; init; }
        public int Period { get; init; }
        public int Total { get; init; }
        public int StageGap { get; init; }
        public int Horizon { get; init; }
        /// <summary>
        /// Names missing from the roster are never strong.
        /// </summary>
        public bool Strong(string tem) => Hp.TryGetValue(tem, out var h) && h >= Options.StrongHp;
        public List<string> OwnMinis { get; init; } = new();
        public List<string> OwnFinals { get; init; } = new();
        public List<Wave> Waves { get; set; } = new();
    }

    /// <summary>Круг волн открытого уровня до горизонта: слабая и сильная части
    /// каждой волны раздельно, каждая со своей плотностью; в лавине плотность
    /// умножается на RushFactor.</summary>
    static void LoopStage(Plan p)
    {
        var o = p.Options;
        // Example: density 2, StrongFactor 1.6, RushFactor 1.5 give strong 3, rush 3 and rush
        // strong 5 (4.5 rounded away from zero). Strong density never falls below normal density.
        var density = Math.Max(1, o.Density);
        var strongDensity = Math.Max(density, (int)Math.Round(density * o.StrongFactor));
        var rushN = (int)Math.Round(density * o.RushFactor, MidpointRounding.AwayFromZero);
        var rushStrong = (int)Math.Round(strongDensity * o.RushFactor, MidpointRounding.AwayFromZero);
        // Copies of the lap start every Period seconds up to the horizon; Emit drops phases past
        // it.
        for (var start = 0; start <= p.Horizon; start += p.Period)
            foreach (var wave in p.Lap)
            {
                // Rush is decided from the wave's start, not from each phase.
                var t = start + wave.StartTime;
                var rush = t >= o.RushStart;
                // Weak and strong parts are emitted separately so each gets its own phase count.
                Emit(p.Waves, Part(wave, tem => !p.Strong(tem)), t, p.Step,
                    rush ? rushN : density, p.Horizon, o, p.Total);
                Emit(p.Waves, Part(wave, p.Strong), t, p.Step,
                    rush ? rushStrong : strongDensity, p.Horizon, o, p.Total);
            }
    }

    /// <summary>Враги ростера, которых нет в круге: первое появление равномерно
    /// от начала хаоса (сильные позже), дальше — повтор через Every до горизонта.
    /// Строй берётся у волны круга, идущей в это время.</summary>
    static void IntroduceExtras(Plan p)
    {
        var o = p.Options;
        var inLap = new HashSet<string>(
            p.Lap.SelectMany(w => w.Rounds.Cast<WaveElement>().Concat(w.Summoners))
                .Select(e => e.Tem), StringComparer.OrdinalIgnoreCase);
        var roster = MarathonRoster.Generic
            .Where(r => o.AllEnemies && !inLap.Contains(r.Tem) && (o.KeepStrong || !p.Strong(r.Tem))).ToList();
        var from = _chaosSec;
        // Extras are placed between the chaos start and 90% of Total.
        var span = (int)(p.Total * 0.9) - from;
        var weakList = roster.Where(r => !p.Strong(r.Tem)).OrderBy(r => r.Hp).ToList();
        var strongList = roster.Where(r => p.Strong(r.Tem)).OrderBy(r => r.Hp).ToList();
        // Weak extras come first at from + 30, strong ones at from + 360, each spread evenly by
        // index. With from 600 and Total 1800 the span is 1020: three weak extras land at 630, 970
        // and 1310; two strong ones at 960 and 1305.
        var schedule = weakList.Select((r, k) => (r.Tem, r.Hp, t: from + 30 + k * span / weakList.Count))
            .Concat(strongList.Select((r, k) => (r.Tem, r.Hp, t: from + 360 + k * (span - 330) / strongList.Count)))
            .OrderBy(x => x.t).ToList();
        for (var n = 0; n < schedule.Count; n++)
        {
            var (tem, health, first) = schedule[n];
            var strong = p.Strong(tem);
            // The interval is recomputed at each repeat, so it shortens once t passes RushStart.
            for (var t = first; t <= p.Horizon; t += Every(o, strong, t))
            {
                // The template is the last lap wave starting at or before t's position within the
                // period, or the first lap wave.
                var template = p.Lap.LastOrDefault(w => w.StartTime <= t % p.Period) ?? p.Lap[0];
                // Every third scheduled extra tries the summoner formation.
                var cast = Cast(template, tem, health, n % 3 == 2, t, o, p.Total);
                if (cast != null) Merge(At(p.Waves, t), cast);
            }
        }
    }

    /// <summary>Интервал повтора добавочного врага: RepeatMinutes, делённые на
    /// StrongFactor для сильных и на RushFactor в лавине.</summary>
    static int Every(MarathonOptions o, bool strong, int at)
        => (int)(o.RepeatMinutes * 60 / (strong ? o.StrongFactor : 1f)
            / (at >= o.RushStart ? o.RushFactor : 1f));

    static void ScheduleBosses(Plan p)
    {
        var o = p.Options;
        // The level's own mini bosses lead the rotation, then the shared list, without duplicates.
        var rotation = p.OwnMinis.Concat(MiniBosses).Distinct().ToList();
        // после начала хаоса — порядок, сдвинутый от ShuffleSeed
        var rushRotation = Rotate(p.OwnMinis, o.ShuffleSeed).Concat(
            Rotate(MiniBosses.Except(p.OwnMinis).ToList(), o.ShuffleSeed)).Distinct().ToList();
        var allOpeners = new HashSet<string>(FinaleOpeners, StringComparer.OrdinalIgnoreCase);
        // The level's own finals that are also openers lead the opener order.
        var openFinals = p.OwnFinals.Where(allOpeners.Contains).ToList();
        // все финалы-открыватели, даже если уровень-источник их не содержит
        var openers = openFinals.Concat(FinaleOpeners).Distinct().ToList();
        var openRotation = Rotate(openFinals, o.ShuffleSeed).Concat(
            Rotate(FinaleOpeners.Except(openFinals).ToList(), o.ShuffleSeed)).Distinct().ToList();
        var n = 0;
        var m = 0;
        // minisPerRound is the number of mini-boss slots between finals. FinalBossEvery 10 and
        // MiniBossEvery 3 give (10 - 1) / 3 = 3 minis, at minutes 3, 6 and 9, then a final at 10.
        var step = Math.Max(1, o.FinalBossEvery);
        var every = Math.Max(1, o.MiniBossEvery);
        // мини-боссы между финальными: каждые MiniBossEvery минут до следующего финала
        var minisPerRound = (step - 1) / every;
        // round counts minutes.
        for (var round = 0; round * 60 < p.Total; round += step)
        {
            var inRound = new List<string>();
            for (var part = 1; part <= minisPerRound; part++)
            {
                var mt = (round + part * every) * 60;
                // Regular minis stop at Total or RushStart; the rush has its own loop below.
                if (mt >= p.Total || mt >= o.RushStart) break;
                // The last slot of a round with at least two slots brings back the round's last
                // two minis, topped up from the rotation if fewer. Duo bosses are not added to
                // inRound.
                var duo = o.MiniBossDuo && minisPerRound >= 2 && part == minisPerRound;
                var bosses = duo ? inRound.TakeLast(2).ToList() : new List<string>();
                while (bosses.Count < (duo ? 2 : 1))
                {
                    // Once the mark reaches the chaos start, the seeded order is used; n keeps
                    // counting across both rotations.
                    var roster = mt >= _chaosSec ? rushRotation : rotation;
                    bosses.Add(roster[n++ % roster.Count]);
                }
                if (!duo) inRound.AddRange(bosses);
                foreach (var b in bosses)
                    AddBoss(p.Waves, mt, b, 1 + mt / 900, mt >= p.Total / 2,
                        glitches: GlitchesAt(mt, o), xp: BossXpMini);
            }
            // A final boss closes each round that ends before Total.
            var at = (round + step) * 60;
            if (at < p.Total)
                AddBoss(p.Waves, at, (at >= _chaosSec ? openRotation : openers)[m++ % openRotation.Count],
                    1, true, glitches: GlitchesAt(at, o), xp: BossXpFinal);
        }

        // RushStart of int.MaxValue means no rush.
        if (o.RushStart == int.MaxValue) return;
        // в лавине — мини-боссы по одному в минуту
        for (var k = 0; k < rushRotation.Count; k++)
        {
            // Rush minis come at RushStart + 30 and then once a minute, one pass through the
            // rotation, stopping at Total.
            var t = o.RushStart + 30 + 60 * k;
            if (t >= p.Total) break;
            AddBoss(p.Waves, t, rushRotation[k], 1 + t / 900, true, glitches: GlitchesAt(t, o), xp: BossXpMini);
        }
    }

    /// <summary>Финальная стадия: открыватели — сразу, дуэт — через StageGap,
    /// последний босс — ещё через StageGap, усиленный.</summary>
    static void AddFinale(Plan p)
    {
        foreach (var tem in FinaleOpeners)
            AddBoss(p.Waves, p.Total, tem, 1, true, xp: BossXpFinal);
        foreach (var tem in FinaleDuo)
            AddBoss(p.Waves, p.Total + p.StageGap, tem, 2, true, xp: BossXpFinal);
        AddBoss(p.Waves, p.Total + 2 * p.StageGap, FinaleLast, 3, true, skin: "Luma", statBoost: FinaleLastBoost, xp: BossXpFinal);
    }

    /// <summary>Сборка стадии: темп, укладка по сетке, подгонка задержек,
    /// кап силовых, шаговое усиление врагов и данные марафона.</summary>
    static StageWaves Finish(Plan p, int bundleId)
    {
        var o = p.Options;
        // Pace of at least 1 compresses time: pace 1.5 moves a start of 90 to 60. The grid and
        // marathon times are divided by pace the same way.
        var pace = Math.Max(1f, o.Pace);
        if (pace > 1f) foreach (var w in p.Waves) w.StartTime = (int)Math.Round(w.StartTime / pace);
        var grid = Math.Max(1, (int)Math.Round(Math.Max(1, o.GridSeconds) / pace));
        var waves = Snap(p.Waves, grid);
        FitToGaps(waves, grid);
        // Runs after snapping, so the cap applies to the merged grid waves.
        if (o.Powerful && o.CapPowerfulPerWave)
            CapPowerful(waves, Math.Clamp(o.PowerfulShare, 0f, 1f));
        for (var i = 0; i < waves.Count; i++)
        {
            // Ids start at 1 and StartIndex at 0, in snapped time order.
            waves[i].Id = i + 1;
            waves[i].StartIndex = i;
        }
        // каждые PowerStepMinutes минут — +PowerStepPercent% к силе врагов
        if (o.PowerStepMinutes > 0 && o.PowerStepPercent != 0f)
            foreach (var w in waves)
            {
                // Uses the paced start. PowerStepMinutes 5, PowerStepPercent 10 and start 1320
                // give 4 steps and a boost of 0.4.
                var steps = w.StartTime / (o.PowerStepMinutes * 60);
                if (steps > 0) w.EnemyBoost = (float)Math.Round(steps * o.PowerStepPercent / 100f, 4);
            }
        var bundle = new WaveBundle { Id = bundleId, Waves = waves };
        var stage = new StageWaves { Replace = true };
        stage.Bundles.Add(bundle);
        // ConclusionTime is 20 s after the last boss, on the paced clock.
        stage.SetExternal(MarathonData.Key, new MarathonData
        {
            FinaleTime = (int)Math.Round(p.Total / pace),
            ConclusionTime = (int)Math.Round((p.Total + 2 * p.StageGap + 20) / pace),
            RushStart = o.RushStart == int.MaxValue ? null : (int)Math.Round(o.RushStart / pace),
        });
        return stage;
    }

    /// <summary>
    /// Merges waves into grid slots and moves each wave's offset into its elements' delays.
    /// </summary>
    static List<Wave> Snap(List<Wave> waves, int grid)
    {
        var slots = new SortedDictionary<int, Wave>();
        foreach (var w in waves.OrderBy(w => w.StartTime))
        {
            // Grid 10 and start 47 give slot 40, and each element's Delay grows by 7, so spawn
            // time is kept. Elements are changed in place.
            var slot = w.StartTime / grid * grid;
            var add = w.StartTime - slot;
            if (!slots.TryGetValue(slot, out var target))
                slots[slot] = target = new Wave { StartTime = slot };
            foreach (RoundElement r in w.Rounds) { r.Delay += add; target.Rounds.Add(r); }
            foreach (SummonerElement s in w.Summoners) { s.Delay += add; target.Summoners.Add(s); }
        }
        // SortedDictionary returns the slots in start order.
        return slots.Values.ToList();
    }

    /// <summary>Задержки и темп раундов подгоняются под промежуток до следующей
    /// волны; у последней волны промежуток — шаг сетки.</summary>
    static void FitToGaps(List<Wave> waves, int lastGap)
    {
        for (var i = 0; i < waves.Count; i++)
        {
            var gap = i + 1 < waves.Count
                ? waves[i + 1].StartTime - waves[i].StartTime : lastGap;
            // Gap 20 gives cadence 18 and a delay cap of 10.8. With delay 5, 10 repetitions at
            // rate 2, the burst is 20 and 25 > 18, so TimeRate becomes 13 / 10 = 1.3 (never below
            // 0.3).
            var cadence = Math.Max(1f, gap * 0.9f);
            foreach (var r in waves[i].Rounds)
            {
                r.Delay = Math.Min(r.Delay, cadence * 0.6f);
                var burst = Math.Max(0, r.Repetitions) * r.TimeRate;
                if (burst > 0f && r.Delay + burst > cadence)
                    r.TimeRate = Math.Max(0.3f, (cadence - r.Delay) / Math.Max(1, r.Repetitions));
            }
            foreach (var s in waves[i].Summoners)
                s.Delay = Math.Min(s.Delay, cadence * 0.6f);
        }
    }

    /// <summary>Волна без мини- и финальных боссов.</summary>
    static Wave Strip(Wave w, HashSet<string> minis, HashSet<string> finals)
        => new()
        {
            Id = w.Id,
            StartTime = w.StartTime,
            StartIndex = w.StartIndex,
            Rounds = w.Rounds.Where(r => !minis.Contains(r.Tem) && !finals.Contains(r.Tem)).ToList(),
            Summoners = w.Summoners.Where(s => !minis.Contains(s.Tem) && !finals.Contains(s.Tem)).ToList(),
        };

    /// <summary>
    /// Linear search for an exact start second; appends a new wave when none matches.
    /// </summary>
    static Wave At(List<Wave> waves, int t)
    {
        var wave = waves.FirstOrDefault(w => w.StartTime == t);
        if (wave == null) waves.Add(wave = new Wave { StartTime = t });
        return wave;
    }

    /// <summary>
    /// Element objects are shared, not copied.
    /// </summary>
    static void Merge(Wave into, Wave from)
    {
        into.Rounds.AddRange(from.Rounds);
        into.Summoners.AddRange(from.Summoners);
    }

    /// <summary>
    /// Keeps only StartTime and the elements whose name passes keep.
    /// </summary>
    static Wave Part(Wave w, Func<string, bool> keep)
        => new()
        {
            StartTime = w.StartTime,
            Rounds = w.Rounds.Where(r => keep(r.Tem)).ToList(),
            Summoners = w.Summoners.Where(s => keep(s.Tem)).ToList(),
        };

    /// <summary>Часть волны phases раз, равномерно в пределах шага круга.</summary>
    static void Emit(List<Wave> waves, Wave part, int start, int step, int phases, int horizon,
        MarathonOptions o, int total)
    {
        if (part.Rounds.Count + part.Summoners.Count == 0) return;
        for (var k = 0; k < phases; k++)
        {
            // Phases spread over one step: step 30 with 3 phases gives offsets 0, 10 and 20. Each
            // phase is scaled at its own time.
            var t = start + k * step / phases;
            if (t > horizon) break;
            Merge(At(waves, t), Scale(part, t, o, total));
        }
    }

    /// <summary>
    /// Lowers the powerful share of each wave to at most share of its weight.
    /// </summary>
    static void CapPowerful(List<Wave> waves, float share)
    {
        int Weight(WaveElement e) => e.Units * (e is RoundElement r ? Math.Max(1, r.Repetitions) : 1);
        foreach (var w in waves)
        {
            // Boss rounds carry XpDrops, so they stay out of the budget and keep their Powerful
            // flag.
            var all = w.Rounds.Where(r => !r.XpDrops.HasValue).Cast<WaveElement>()
                .Concat(w.Summoners).ToList();
            var budget = all.Sum(Weight);
            var powerful = all.Where(e => e.Powerful).OrderByDescending(Weight).ToList();
            var left = powerful.Sum(Weight);
            foreach (var e in powerful)
            {
                // The heaviest elements are cleared first. Budget 100, share 0.4 and powerful
                // weights 30, 20, 10: 60 > 40, so the 30 is cleared and 30 ≤ 40 stops it.
                if (left <= budget * share) break;
                e.Powerful = false;
                left -= Weight(e);
            }
        }
    }

    /// <summary>Один — с нуля до GlitchStopMinutes минут, потом ни одного. 0 — без ограничения.</summary>
    static int GlitchesAt(int t, MarathonOptions o)
        => o.GlitchStopMinutes <= 0 || t <= o.GlitchStopMinutes * 60 ? 1 : 0;

    /// <summary>
    /// Rotates left by |seed| mod Count. A list of 5 with seed 7 starts at index 2. An empty list
    /// or seed 0 returns the same instance.
    /// </summary>
    static List<T> Rotate<T>(List<T> list, int seed)
        => list.Count == 0 || seed == 0 ? list
            : list.Skip(Math.Abs(seed) % list.Count).Concat(list.Take(Math.Abs(seed) % list.Count)).ToList();

    /// <summary>
    /// One round element at exactly t with half a second of delay. Setting XpDrops marks it as a
    /// boss for CapPowerful.
    /// </summary>
    static void AddBoss(List<Wave> waves, int t, string tem, int units, bool powerful,
        int? glitches = null, string skin = null, float? statBoost = null, int? xp = null)
    {
        var rounds = At(waves, t).Rounds;
        rounds.Add(new RoundElement
        {
            Tem = tem,
            Units = units,
            Powerful = powerful,
            Delay = 0.5f,
            GlitchDrops = glitches,
            Skin = skin,
            StatBoost = statBoost,
            XpDrops = xp,
        });
    }
}
