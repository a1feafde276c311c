namespace DelegateBinding
{
	using System;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	internal class DelegateBinder
	{
		internal delegate void ObjectCallback(object o);

		internal static Module CurrentModule;

		[MethodImpl(MethodImplOptions.NoInlining)]
		static DelegateBinder()
		{
			CurrentModule = typeof(DelegateBinder).Assembly.ManifestModule;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void BindDelegates(int typemdt)
		{
			// Adding 0x02000000 turns the row number into a TypeDef token.
			Type type = CurrentModule.ResolveType(0x02000000 + typemdt);
			FieldInfo[] fields = type.GetFields();
			foreach (FieldInfo fieldInfo in fields)
			{
				// A field token (0x04…) plus 0x06000000 gives the 0x0A… MemberRef token with the
				// same row, so each field needs a matching member reference.
				MethodInfo method = (MethodInfo)CurrentModule.ResolveMethod(fieldInfo.MetadataToken + 0x06000000);
				// The fields are static, hence the null target.
				fieldInfo.SetValue(null, Delegate.CreateDelegate(type, method));
			}
		}
	}
}
