/*
 * Named callback types shared by the downloaders, the loader and the resource code, each named
 * after its return type and parameters.
 */
using UnityEngine;

namespace Welvavex.Base.Util
{
    public delegate void Void_Bool(bool b);
    public delegate void Void_StringBool(string s, bool b);
    public delegate void Void_String_Int(string s, int i);
    public delegate void Void_Int(int i);
    public delegate void Void_String_WWW(string name, WWW www);
    public delegate void Void_Bool_Object(bool succ, object userData);
    public delegate void Void_Bytes_Int_Object(byte[] bytes, int len, object userData);
}
