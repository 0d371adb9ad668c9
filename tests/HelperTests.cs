/*
 * Checks the module's memory and string helpers, the GUID conversion, the method-pointer lookup
 * and the native-entry guard, one call at a time. Each test frees what it allocates.
 */
using System;
using System.Reflection;
using Xunit;

public class HelperTests {
    [Fact]
    public unsafe void CopyMakesATerminatedCopy()
    {
        fixed (byte* text = new byte[] { (byte) 'a', (byte) 'b', (byte) 'c', 0 })
        {
            sbyte* copied = Module1.copy((sbyte*) text);
            Assert.True(copied != (sbyte*) text);
            Assert.Equal("abc", new string(copied));
            Module1.delete(copied);
        }
    }

    [Fact]
    public unsafe void AllocateBytesAlignsLargeRequestsAndDeallocateBytesTakesBothBack()
    {
        sbyte* small = Module1.allocateBytes(100U, null, true);
        // Requests of 4096 bytes or more take the aligned path. The result is a multiple of 32,
        // and the uint stored just below it holds an address 4 to 35 bytes lower. Writing the last
        // byte of each block checks that its whole size is usable.
        sbyte* aligned = Module1.allocateBytes(4096U, null, true);
        small[99] = 1;
        aligned[4095] = 2;
        Assert.Equal(0U, (uint) aligned & 31U);
        Assert.InRange((uint) aligned - *(uint*) (aligned - 4), 4U, 35U);
        Module1.deallocateBytes(small, 100U);
        Module1.deallocateBytes(aligned, 4096U);
    }

    [Fact]
    public unsafe void AssignCStringKeepsShortTextInlineAndLongTextOnTheHeap()
    {
        std.av str;
        int* fields = (int*) &str;
        fixed (byte* empty = new byte[] { 0 })
            Module1.assignCString(&str, (sbyte*) empty);
        Assert.Equal((0, 15, ""), (fields[4], fields[5], new string((sbyte*) &str)));
        fixed (byte* hello = System.Text.Encoding.ASCII.GetBytes("hello\0"))
            Module1.assignCString(&str, (sbyte*) hello);
        Assert.Equal((5, 15, "hello"), (fields[4], fields[5], new string((sbyte*) &str)));
        // Long enough for the aligned block that deallocateBytes expects at 4096 bytes and more.
        string longText = new string('x', 5000);
        fixed (byte* text = System.Text.Encoding.ASCII.GetBytes(longText + "\0"))
            Module1.assignCString(&str, (sbyte*) text);
        // 5000 characters exceed the inline 15. The capacity therefore becomes exactly the length,
        // 5000, and the text is read through the heap pointer.
        Assert.Equal((5000, 5000, longText), (fields[4], fields[5], new string(*(sbyte**) &str)));
        Module1.tidyString(&str);
        // tidyString leaves the same empty inline state that assigning an empty text gave: size 0,
        // capacity 15.
        Assert.Equal((0, 15, ""), (fields[4], fields[5], new string((sbyte*) &str)));
    }

    [Fact]
    public unsafe void ToGuidReadsTheNativeLayout()
    {
        byte[] native = { 0x40, 0xfc, 0x29, 0x6b, 0x47, 0xca, 0x67, 0x10, 0xb3, 0x1d, 0x00, 0xdd, 0x01, 0x06, 0x62, 0xda };
        // The first three fields are stored little-endian, so their bytes appear reversed in the
        // string form. The last 8 bytes keep their order.
        fixed (byte* guid = native)
            Assert.Equal(new Guid("6b29fc40-ca47-1067-b31d-00dd010662da"), Module1.toGuid((_GUID*) guid));
    }

    [Fact]
    public unsafe void ResolveFunctionPointerGivesTheMethodsEntry()
    {
        MethodInfo method = typeof(Module1).GetMethod(nameof(Module1.dll_main), BindingFlags.NonPublic | BindingFlags.Static);
        // The method's metadata token, cast to a function pointer, is what resolveFunctionPointer
        // turns into the method's real entry.
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr) Module1.resolveFunctionPointer((delegate*<void*>) method.MetadataToken));
    }

    [Fact]
    public void ManagedCodeIsUnsafeOnlyInsideTheNativeEntry()
    {
        Assert.True(Module1.__scrt_is_safe_for_managed_code());
        Module1.__scrt_native_dllmain_reason = 1U;
        bool insideEntry = Module1.__scrt_is_safe_for_managed_code();
        // The reason is restored before the assertion, so a failure can't leave later tests seeing
        // the module as inside the native entry.
        Module1.__scrt_native_dllmain_reason = uint.MaxValue;
        Assert.False(insideEntry);
    }
}
