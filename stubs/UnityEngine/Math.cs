// Stands in for Unity's math types: vectors, Quaternion, Color, Rect, Matrix4x4, Mathf.
namespace UnityEngine;
public struct Vector2
{
 public float x,y;
 public Vector2(float x,float y){this.x=x;this.y=y;}
 public static Vector2 zero=>default;
 public float magnitude=>MathF.Sqrt(x*x+y*y);
 public static Vector2 operator+(Vector2 a,Vector2 b)=>new(a.x+b.x,a.y+b.y); public static Vector2 operator-(Vector2 a,Vector2 b)=>new(a.x-b.x,a.y-b.y);
 public static implicit operator Vector3(Vector2 v)=>new(v.x,v.y); public static implicit operator Vector2(Vector3 v)=>new(v.x,v.y);
 public static Vector2 Scale(Vector2 a,Vector2 b)=>new(a.x*b.x,a.y*b.y);
}
public struct Vector3
{
 public float x,y,z;
 public Vector3(float x,float y,float z=0){this.x=x;this.y=y;this.z=z;}
 public static Vector3 zero=>default; public static Vector3 one=>new(1,1,1);
 public static Vector3 operator+(Vector3 a,Vector3 b)=>new(a.x+b.x,a.y+b.y,a.z+b.z); public static Vector3 operator-(Vector3 a,Vector3 b)=>new(a.x-b.x,a.y-b.y,a.z-b.z);
}
public struct Quaternion
{
 public float x,y,z,w;
 public Quaternion(float x,float y,float z,float w){this.x=x;this.y=y;this.z=z;this.w=w;}
 public static Quaternion identity=>new(0,0,0,1);
 public static Quaternion Inverse(Quaternion q)=>new(-q.x,-q.y,-q.z,q.w);
}
public struct Color
{
 public float r,g,b,a;
 public Color(float r,float g,float b,float a=1){this.r=r;this.g=g;this.b=b;this.a=a;}
 public static Color white=>new(1,1,1);
}
public struct Rect
{
 public float x,y,width,height;
 public Rect(float x,float y,float width,float height){this.x=x;this.y=y;this.width=width;this.height=height;}
 public float xMin=>x; public float yMin=>y; public float xMax=>x+width; public float yMax=>y+height;
 public Vector2 position=>new(x,y); public Vector2 size=>new(width,height); public Vector2 center=>new(x+width/2,y+height/2);
}
public struct Matrix4x4
{
 // Row-major and never changed after creation, so copies may share the array; default reads as identity.
 float[] m;
 /// <summary>
 /// This differs from Unity, whose default Matrix4x4 has every element zero.
 /// </summary>
 float At(int r,int c)=>m==null?(r==c?1:0):m[r*4+c];
 public static Matrix4x4 operator*(Matrix4x4 a,Matrix4x4 b){var v=new float[16];for(int i=0;i<16;i++)for(int k=0;k<4;k++)v[i]+=a.At(i/4,k)*b.At(k,i%4);return new(){m=v};}
 static Matrix4x4 Of(params float[] v)=>new(){m=v};
 public static Matrix4x4 Translate(Vector3 t)=>Of(1,0,0,t.x,0,1,0,t.y,0,0,1,t.z,0,0,0,1);
 public static Matrix4x4 Scale(Vector3 s)=>Of(s.x,0,0,0,0,s.y,0,0,0,0,s.z,0,0,0,0,1);
 public static Matrix4x4 Rotate(Quaternion q){float x=q.x,y=q.y,z=q.z,w=q.w;return Of(1-2*(y*y+z*z),2*(x*y-z*w),2*(x*z+y*w),0,2*(x*y+z*w),1-2*(x*x+z*z),2*(y*z-x*w),0,2*(x*z-y*w),2*(y*z+x*w),1-2*(x*x+y*y),0,0,0,0,1);}
 public static Matrix4x4 TRS(Vector3 pos,Quaternion q,Vector3 s)=>Translate(pos)*Rotate(q)*Scale(s);
 public Vector3 MultiplyPoint3x4(Vector3 p){var a=this;float R(int r)=>a.At(r,0)*p.x+a.At(r,1)*p.y+a.At(r,2)*p.z+a.At(r,3);return new(R(0),R(1),R(2));}
}
/// <summary>
/// Mathf here has only Clamp, Max and Abs, far fewer functions than Unity's.
/// </summary>
public static class Mathf
{
 public static float Clamp(float v,float min,float max)=>Math.Clamp(v,min,max);
 public static float Max(float a,float b)=>Math.Max(a,b); public static float Abs(float v)=>Math.Abs(v);
}
