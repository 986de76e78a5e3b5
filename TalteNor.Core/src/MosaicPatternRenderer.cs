/*
 * Converts keep-loaded durations between seconds and legacy minutes, clamping both, and pixelates
 * an image block by block. Apply works on a copy of the source. Each selected pixel takes the
 * colour sampled near its block's centre, optionally shifted by a fixed texture offset, and keeps
 * its own alpha.
 */
using System.Buffers;
using System.Text.Json;
namespace TalteNor.Core;
public static class ModelResidencyDuration
{
 public const int DefaultSeconds=5*60;public const int MaximumSeconds=24*60*60;
 /// <summary>
 /// Seconds win when present and are clamped to 1..86400. Otherwise minutes are clamped to 1..1440
 /// and converted, so Resolve(null, 0) gives 60.
 /// </summary>
 public static int Resolve(int?seconds,int legacyMinutes)=>seconds is{}value?Math.Clamp(value,1,MaximumSeconds):Math.Clamp(legacyMinutes,1,1440)*60;
 /// <summary>
 /// Rounds up, so 61 seconds become (61+59)/60 = 2 minutes.
 /// </summary>
 public static int LegacyMinutes(int seconds)=>(Math.Clamp(seconds,1,MaximumSeconds)+59)/60;
 public static int? Normalize(int?seconds)=>seconds is{}value?Math.Clamp(value,1,MaximumSeconds):null;
}
public static class MosaicPatternRenderer
{
 public static PixelImage Apply(PixelImage source,byte[]?mask,int blockSize,MosaicPattern pattern,CancellationToken token=default)
 {
  ArgumentNullException.ThrowIfNull(source);ArgumentOutOfRangeException.ThrowIfLessThan(blockSize,2);
  if(mask!=null&&mask.Length!=checked(source.Width*source.Height))throw new ArgumentException("Mask dimensions do not match the image.",nameof(mask));
  if(!Enum.IsDefined(pattern))throw new ArgumentOutOfRangeException(nameof(pattern));token.ThrowIfCancellationRequested();
  var result=source.Clone();
  for(int blockY=0;blockY<source.Height;blockY+=blockSize)
  {token.ThrowIfCancellationRequested();for(int blockX=0;blockX<source.Width;blockX+=blockSize)
  {int bottom=Math.Min(blockY+blockSize,source.Height),right=Math.Min(blockX+blockSize,source.Width);
   // Byte offset of the pixel near the block's centre, pulled inside the image for partial edge
   // blocks. With blockSize 8, the block at x 0 samples column 4.
   int sample=Math.Min(blockY+blockSize/2,source.Height-1)*source.Stride+Math.Min(blockX+blockSize/2,source.Width-1)*4;
   for(int y=blockY;y<bottom;y++)for(int x=blockX;x<right;x++)
   {int pixel=y*source.Width+x;if(mask!=null&&mask[pixel]==0)continue;int target=pixel*4,offset=pattern==MosaicPattern.Texture?TextureVariation(x,y):0;
    for(int channel=0;channel<3;channel++)result.Pixels[target+channel]=(byte)Math.Clamp(source.Pixels[sample+channel]+offset,0,255);
    result.Pixels[target+3]=source.Pixels[target+3];
   }}}
  return result;
 }
 /// <summary>
 /// Base of 18 on every fifth diagonal step and -6 elsewhere, plus noise of -5..5 shared by each
 /// 2x2 cell, giving -11..-1 or 13..23. At (0,0) Mix returns 0, so the offset is 18+0-5 = 13.
 /// </summary>
 public static int TextureVariation(int x,int y)=>((x+2*y)%5==0?18:-6)+(int)(Mix((uint)(x/2),(uint)(y/2))%11)-5;
 private static uint Mix(uint x,uint y){uint value=(x*0x9E3779B9)^(y*0x85EBCA6B);value=(value^(value>>16))*0x7FEB352D;return value^(value>>15);}
}
