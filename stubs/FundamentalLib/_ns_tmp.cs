namespace FundamentalLib { internal class NsPlaceholder_FundamentalLib { } }
namespace FundamentalLib.Collection3 { internal class NsPlaceholder_FundamentalLib_Collection3 { } }
namespace FundamentalLib.PracticalLifeHacksLib { internal class NsPlaceholder_FundamentalLib_PracticalLifeHacksLib { } }
namespace FundamentalLib.SlamPositioning.Pipeline { internal class NsPlaceholder_FundamentalLib_SlamPositioning_Pipeline { } }
namespace FundamentalLib.Utilities { internal class NsPlaceholder_FundamentalLib_Utilities { } }
