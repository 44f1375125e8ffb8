/*
 * Each method returns its own name as a compile-time literal through nameof, so renaming a method
 * changes the text it returns. The methods take no arguments and keep no state. The class shares
 * its name with its namespace, so callers such as Geometry.cs write Messages.Messages, and there
 * it supplies the templates and separators for string.Format and string.Join.
 */
namespace Messages;

/// <summary>
/// The hidden strings: each getter returns its own member name.
/// </summary>
internal static class Messages
{
	/// <summary>
	/// Names that differ only in case, such as dW and dw, are distinct members and return distinct
	/// texts.
	/// </summary>
	public static string DQ() => nameof(DQ);
	public static string Dp() => nameof(Dp);
	public static string dv() => nameof(dv);
	public static string dW() => nameof(dW);
	public static string dw() => nameof(dw);
	public static string dX() => nameof(dX);
	public static string dx() => nameof(dx);
	public static string BV() => nameof(BV);
	public static string dY() => nameof(dY);
	public static string dy() => nameof(dy);
	public static string dZ() => nameof(dZ);
	public static string dz() => nameof(dz);
	public static string EA() => nameof(EA);
	public static string Ea() => nameof(Ea);
	public static string Dl() => nameof(Dl);
	public static string DM() => nameof(DM);
	public static string A() => nameof(A);
	public static string a() => nameof(a);
	public static string B() => nameof(B);
	public static string b() => nameof(b);
	public static string C() => nameof(C);
	public static string c() => nameof(c);
	public static string D() => nameof(D);
	public static string d() => nameof(d);
	public static string E() => nameof(E);
	public static string e() => nameof(e);
	public static string F() => nameof(F);
	public static string f() => nameof(f);
	public static string G() => nameof(G);
	public static string g() => nameof(g);
	public static string H() => nameof(H);
	public static string h() => nameof(h);
	public static string I() => nameof(I);
	public static string i() => nameof(i);
	public static string J() => nameof(J);
	public static string j() => nameof(j);
	public static string K() => nameof(K);
	public static string k() => nameof(k);
	public static string L() => nameof(L);
	public static string cZ() => nameof(cZ);
	public static string cV() => nameof(cV);
	public static string cz() => nameof(cz);
	public static string DA() => nameof(DA);
	public static string Da() => nameof(Da);
}
