namespace FundamentalLib
{
    public static class StaticFuncs { }
}
