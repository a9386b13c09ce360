using Microsoft.Diagnostics.Runtime;

/// <summary>
/// The one-argument reads that Program calls: the field of the object at objRef, not an interior
/// (value-type) address.
/// </summary>
internal static class ClrInstanceFieldExtensions {
    public static ClrObject ReadObject(this ClrInstanceField field, ulong objRef) =>
        field.ReadObject(objRef, interior: false);

    public static T Read<T>(this ClrInstanceField field, ulong objRef) where T : unmanaged =>
        field.Read<T>(objRef, interior: false);
}
