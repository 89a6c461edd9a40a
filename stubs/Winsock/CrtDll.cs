// Stand-in for the C runtime's DLL hooks __crt_dll_initialize/__crt_dll_terminate (_vcclrit.h),
// which started and ended the native C runtime of the original mixed-mode DLL. This assembly is
// managed only and has no native runtime to start, so both only answer TRUE (1) as the hooks do.
// Module.cs reaches them through "using static CrtDll".
public static class CrtDll
{
    public static int __crt_dll_initialize()
    {
        return 1;
    }

    public static int __crt_dll_terminate()
    {
        return 1;
    }
}
