-- The tables of the Entity Framework cal files (AlignDataEntities), for an empty database.
CREATE TABLE [RFFlatnesses] (
    [ID] int IDENTITY(1,1) NOT NULL,
    [AttenType] nvarchar(100) NOT NULL,
    [Preselector] bit NOT NULL,
    [PA] bit NOT NULL,
    [AC] bit NOT NULL,
    [Band] int NOT NULL,
    [AttenValue] int NOT NULL,
    [RFFlatness_Id] int NOT NULL,
    [LowBandSwitchOff] bit NULL,
    [PreselectorAbsent] bit NULL,
    [MechAttenBypass] bit NULL,
    [FpSecondaryRf] bit NULL,
    [SecondRfInput] bit NULL,
    [RfPreselected] bit NULL,
    [FilterPath] int NULL,
    [AutoFeGainMode] bit NULL,
    [AutoFeGain] int NULL,
    [IFType] nvarchar(100) NULL,
    [LowNoisePA] bit NULL,
    [SMixingMode] int NULL,
    [SIFFrequency] int NULL,
    CONSTRAINT [PK_RFFlatnesses] PRIMARY KEY ([ID])
);
CREATE TABLE [RFFlatnessValues] (
    [ParentID] int NOT NULL,
    [Index] int NOT NULL,
    [Value] float NOT NULL,
    [RFFlatness_Id] int NOT NULL,
    CONSTRAINT [PK_RFFlatnessValues] PRIMARY KEY ([ParentID], [Index]),
    CONSTRAINT [FK_RFFlatnessValues_RFFlatness] FOREIGN KEY ([ParentID]) REFERENCES [RFFlatnesses] ([ID])
);
CREATE TABLE [SupportedProbes] (
    [ProbeID] int NOT NULL,
    [ProbeModel] nvarchar(100) NOT NULL,
    [ProbeSerialNumber] nvarchar(100) NULL,
    [Attenuation] float NULL,
    [Coupling] nvarchar(100) NULL,
    [Differential] bit NULL,
    [Impedance] float NULL,
    [OffsetSlope] float NULL,
    [MeasuredOffsetDac] int NULL,
    [Calibrated] float NULL,
    [Description] nvarchar(100) NULL,
    CONSTRAINT [PK_SupportedProbes] PRIMARY KEY ([ProbeID], [ProbeModel])
);
CREATE TABLE [Probes] (
    [UniqueID] int IDENTITY(1,1) NOT NULL,
    [ProbeID] int NOT NULL,
    [ProbeModel] nvarchar(100) NOT NULL,
    [ProbeSerialNumber] nvarchar(100) NOT NULL,
    [Attenuation] float NULL,
    [Coupling] nvarchar(100) NULL,
    [Differential] bit NULL,
    [Impedance] float NULL,
    [OffsetSlope] float NULL,
    [MeasuredOffsetDac] int NULL,
    [Calibrated] float NULL,
    [Description] nvarchar(100) NULL,
    [InputPort] int NOT NULL,
    [Gain] float NULL,
    CONSTRAINT [PK_Probes] PRIMARY KEY ([UniqueID])
);
CREATE TABLE [ProbeCorrectionFilterCoeffsValues] (
    [ParentID] int NOT NULL,
    [Index] int NOT NULL,
    [Value] float NOT NULL,
    CONSTRAINT [PK_ProbeCorrectionFilterCoeffsValues] PRIMARY KEY ([ParentID], [Index]),
    CONSTRAINT [FK_ProbeCorrectionFilterCoeffsValues_Probes] FOREIGN KEY ([ParentID]) REFERENCES [Probes] ([UniqueID])
);
CREATE TABLE [TailData] (
    [ID] int IDENTITY(1,1) NOT NULL,
    [EAttenBypass1] bit NOT NULL,
    [EAtten1] int NOT NULL,
    [PreampLow1] bit NOT NULL,
    [EAttenBypass2] bit NOT NULL,
    [EAtten2] int NOT NULL,
    [PreampLow2] bit NOT NULL,
    CONSTRAINT [PK_TailData] PRIMARY KEY ([ID])
);
CREATE TABLE [TailDataValues] (
    [ParentID] int NOT NULL,
    [Index] int NOT NULL,
    [Value] float NOT NULL,
    CONSTRAINT [PK_TailDataValues] PRIMARY KEY ([ParentID], [Index]),
    CONSTRAINT [FK_TailDataValues_TailData] FOREIGN KEY ([ParentID]) REFERENCES [TailData] ([ID])
);
