/*
 * Collects emoji as named string constants, grouped by topic, for building user-facing text such
 * as messages or Markdown. The class holds no state and no methods, so callers concatenate or
 * interpolate the constants directly. Each member is const, so its value is copied into every
 * calling assembly at compile time. A changed value therefore only takes effect once those
 * assemblies are rebuilt.
 */
namespace EvraTia.Shared.Library.UI;

/// <summary>
/// Many values here lie outside the Basic Multilingual Plane or are sequences of several code
/// points, so string.Length and Substring count UTF-16 units, not visible symbols. Slicing text
/// built from these constants can therefore split a symbol.
/// </summary>
public static class Emoji
{
    // Check & Correction
    public const string Check = "✅";
    public const string CheckAlt = "✔️";
    public const string Cross = "❌";
    public const string Warning = "⚠️";
    public const string Info = "ℹ️";

    // Ratings & Achievement
    public const string Fire = "🔥";
    public const string Star = "⭐";
    public const string StarFilled = "🌟";
    public const string StarHalfFilled = "⭐️";
    public const string StarEmpty = "☆";
    public const string Trophy = "🏆";
    public const string Medal = "🏅";
    public const string Ribbon = "🎗️";
    public const string Crown = "👑";
    public const string Diamond = "💎";
    public const string GemStone = "💠";
    public const string Sparkles = "✨";
    public const string Balloon = "🎈";
    public const string PartyPopper = "🎉";
    public const string ConfettiBall = "🎊";
    public const string Gift = "🎁";

    // Arrows & Navigation
    public const string Right = "➡️";
    public const string Left = "⬅️";
    public const string Up = "⬆️";
    public const string Down = "⬇️";
    public const string UpRight = "↗️";
    public const string DownRight = "↘️";
    public const string ReturnLeft = "↩️";
    public const string ReturnRight = "↪️";
    public const string UpTriangle = "🔼";
    public const string DownTriangle = "🔽";
    public const string SearchLeft = "🔍";
    public const string SearchRight = "🔎";

    // Charts & Data
    public const string Chart = "📊";
    public const string ChartUp = "📈";
    public const string ChartDown = "📉";
    public const string Abacus = "🧮";
    public const string ColorPalette = "🎨";
    public const string FramedPicture = "🖼️";
    public const string Camera = "📷";
    public const string VideoCamera = "📹";
    public const string Microphone = "🎤";
    public const string Headphones = "🎧";
    public const string MusicalNote = "🎵";
    public const string MusicalNotes = "🎶";
    public const string ClapperBoard = "🎬";
    public const string MovieCamera = "🎥";
    public const string Television = "📺";
    public const string Radio = "📻";
    public const string SpeakerHighVolume = "🔊";
    public const string SpeakerLowVolume = "🔉";
    public const string SpeakerMute = "🔇";

    // Documents & Files
    public const string Memo = "📝";
    public const string Page = "📄";
    public const string PageCurl = "📃";
    public const string Receipt = "🧾";
    public const string Pin = "📌";
    public const string Paperclip = "📎";
    public const string CardIndexDividers = "🗂️";
    public const string Folder = "📁";
    public const string CardFileBox = "🗃️";
    public const string FilingCabinet = "🗄️";
    public const string Scroll = "📜";
    public const string Book = "📚";
    public const string OpenBook = "📖";
    public const string Bookmark = "🔖";
    public const string Newspaper = "📰";

    // Computers & Peripherals
    public const string Laptop = "💻";
    public const string DesktopComputer = "🖥️";
    public const string MobilePhone = "📱";
    public const string Printer = "🖨️";
    public const string Keyboard = "⌨️";
    public const string Mouse = "🖱️";

    // Finance & Money
    public const string MoneyBag = "💰";
    public const string Banknote = "💵";
    public const string CreditCard = "💳";
    public const string Bank = "🏦";
    public const string MoneyWithWings = "💸";
    public const string Coin = "🪙";
    /// <summary>
    /// ReceiptMoney holds the same string as Receipt, so the two cannot be told apart by value, and
    /// using both as case labels in one switch will not compile.
    /// </summary>
    public const string ReceiptMoney = "🧾";
    public const string ShoppingCart = "🛒";
    public const string ShoppingBags = "🛍️";
    public const string Wallet = "👛";
    public const string DollarSign = "💲";

    // People & Work
    public const string Person = "👤";
    public const string People = "👥";
    /// <summary>
    /// A sequence of code points joined by a zero-width joiner, so a renderer without support for
    /// the combined form may show two separate symbols.
    /// </summary>
    public const string OfficeWorker = "🧑‍💼";
    public const string OfficeBuilding = "🏢";
    public const string Factory = "🏭";
    public const string Store = "🏪";
    public const string Briefcase = "💼";
    public const string Handshake = "🤝";
    public const string GlobeWithMeridians = "🌐";

    // Calendar & Time
    public const string SpiralCalendar = "🗓️";
    public const string Calendar = "📅";
    public const string Stopwatch = "⏱️";
    public const string AlarmClock = "⏰";
    public const string Clock = "🕒";
    public const string HourglassNotDone = "⏳";
    public const string HourglassDone = "⌛";
    public const string TimerClock = "⏲️";
    public const string MantelpieceClock = "🕰️";
    public const string WallClock = "🕗";
    public const string StopwatchButton = "⏹️";
    public const string PlayButton = "▶️";

    // Science, Tools & Innovation
    public const string Puzzle = "🧩";
    public const string Brain = "🧠";
    public const string TestTube = "🧪";
    public const string ToolsEmoji = "🛠️";
    public const string Wrench = "🔧";
    public const string Gear = "⚙️";
    public const string LightBulb = "💡";
    public const string Magnet = "🧲";
    public const string Rocket = "🚀";
    public const string Satellite = "🛰️";
    public const string AtomSymbol = "⚛️";
    public const string Microscope = "🔬";
    public const string Telescope = "🔭";
    public const string TestTubeFlask = "⚗️";
    public const string DNA = "🧬";
    public const string Robot = "🤖";
    /// <summary>
    /// Holds the same string as Abacus, so a value comparison cannot tell which constant produced
    /// it.
    /// </summary>
    public const string CircuitBoard = "🧮";
    public const string ElectricPlug = "🔌";
    public const string Battery = "🔋";
    /// <summary>
    /// Holds the same string as LightBulb, so the two cannot appear together as switch case labels.
    /// </summary>
    public const string LightSwitch = "💡";
    /// <summary>
    /// Holds the same string as TimerClock, so both resolve to one value at runtime.
    /// </summary>
    public const string StopwatchTimer = "⏲️";

    // Maps, Location & Tech Hardware
    public const string Compass = "🧭";
    public const string Map = "🗺️";
    public const string Globe = "🌍";
    public const string EarthAmericas = "🌎";
    public const string EarthAsiaAustralia = "🌏";
    public const string SatelliteAntenna = "📡";
    /// <summary>
    /// Holds the same string as Factory, so text built from either looks identical.
    /// </summary>
    public const string FactoryBuilding = "🏭";
    public const string ConstructionSite = "🏗️";
    public const string OilDrum = "🛢️";
    public const string FuelPump = "⛽";

    // Justice & Balance
    public const string BalanceScale = "⚖️";
    public const string HammerGavel = "⚒️";
    public const string Shield = "🛡️";
    public const string PoliceOfficer = "👮‍";
    /// <summary>
    /// Judge and Firefighter are joiner sequences like OfficeWorker, so each spans several UTF-16
    /// units and may render as separate symbols.
    /// </summary>
    public const string Judge = "👩‍⚖️";
    public const string Firefighter = "👩‍🚒";
    public const string Ambulance = "🚑";
    public const string Hospital = "🏥";
    public const string MedicalSymbol = "⚕️";
    /// <summary>
    /// Holds the same string as BalanceScale, so the two cannot be used as separate keys in one
    /// dictionary or switch.
    /// </summary>
    public const string Balance = "⚖️";
}
