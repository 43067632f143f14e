using System.Collections.Generic;

namespace ZalveRix.Core.PlumbingIso
{
    public enum BlockRole
    {
        Contents,
        Fixture,
        Cleanout,
        Symbol,
        Tag,
        Keynote,
        Callout,
        Part,
    }

    public enum CodeCleanoutState
    {
        Plan,
        Added,
        Covered,
        Listed,
        Fixture,
    }

    public enum DiagramKind
    {
        WasteAndVent,
        DomesticWater,
        Waste = WasteAndVent,
        Water = DomesticWater,
    }

    public enum Facing
    {
        Left,
        Right,
    }

    /// <summary>What one straight part of the drawing is.</summary>
    public enum IsoLineKind
    {
        Pipe,
        Riser,
        Stack,
        FloorLine,
        Leader,
    }

    public enum IsoTextKind
    {
        Size,
        Fixture,
        Stack,
        Cleanout,
        Level,
        EmptySize,
        Continuation,
        Part,
        Title,
    }

    public enum KeynoteMeaning
    {
        None,
        Stack,
        Continuation,
        Cleanout,
    }

#if PAIRUSE_COPY // duplicate of PairUse: the copy in Core/PlumbingIso/SymbolSet.cs is built
    public enum PairUse
    {
        Block,
        FixtureArm,
        Trap,
        None,
    }
#endif

    public enum PartPlacement
    {
        Inline,
        End,
        Box,
    }

    public enum PipeSystem
    {
        Waste,
        Vent,
        ColdWater,
        HotWater,
        HotWaterReturn,
    }

    public enum RiserPart
    {
        WaterCloset,
        Urinal,
        Lavatory,
        Sink,
        MopSink,
        DrinkingFountain,
        Shower,
        FloorDrain,
        FloorSink,
        HubDrain,
        Cleanout,
        WallCleanout,
        FloorCleanout,
        ExteriorCleanout,
        Vtr,
        Aav,
        FixtureArm,
        ShutoffValve,
        CheckValve,
        BalancingValve,
        PressureReducingValve,
        MixingValve,
        BackflowPreventer,
        HoseBibb,
        WaterHammerArrestor,
        CirculatingPump,
        BoosterPump,
        WaterHeater,
        ExpansionTank,
        MixingValveStation,
        GreaseInterceptor,
        Equipment,
    }

    public enum TagGuessKind
    {
        Halfway,
        Far,
        NearerAnother,
    }

    public enum TypeSource
    {
        None,
        Picked,
        TagLetters,
        BlockName,
        Layer,
    }
}
