/*
 * Keeps a frame's pixels in a pooled buffer and precomputes one hash per row for each of eight
 * vertical bands, which the matching code compares between frames. It also measures runs of
 * uniform rows at the top and bottom and caches them after first use. These runs place a frame
 * next to a fully uniform neighbour when row hashes give nothing to match. Dispose gives the
 * buffer back to the pool.
 */
using System.Buffers;
using System.Drawing;
namespace TalteNor.Core;
internal sealed partial class ManualScrollFrame:IDisposable
{
 private readonly byte[] _pixels;
 private readonly ulong[][] _hashes;
 private bool _disposed;
 private const int BandCount=8;
 private (int Top,int Bottom)?_blankEdges;
 internal int Width{get;}
 internal int Height{get;}
 /// <summary>
 /// Counts the whole rented array, which can be longer than the image, plus eight bytes per row
 /// hash.
 /// </summary>
 internal long RetainedBytes=>_pixels.Length+8L*Height*BandCount;
 internal bool IsBlank=>BlankEdges.Top==Height;
 /// <summary>
 /// Reads the first pixel's bytes as blue, green, red. This pixel is the reference colour for blank
 /// rows.
 /// </summary>
 internal Color BlankColor=>Color.FromArgb(_pixels[2],_pixels[1],_pixels[0]);
 private (int Top,int Bottom)BlankEdges{get{
  if(_blankEdges is{}value)return value;
  // A frame that is blank from the top is blank throughout, so the bottom scan is skipped.
  int top=CountBlankRows(true),bottom=top==Height?Height:CountBlankRows(false);
  _blankEdges=(top,bottom);return(top,bottom);
 }}
 private int CountBlankRows(bool fromTop)
 {
  // Leaves out a right margin of Width/80 columns, clamped to 10..24, when Width is at least 80,
  // so 1000 wide gives 988. Every row is compared with the first pixel of the first or last row,
  // within a summed tolerance of 2.
  int right=Width-(Width>=80?Math.Clamp(Width/80,10,24):0),start=fromTop?0:(Height-1)*Width*4;
  for(int index=0;index<Height;index++)
  {
   int y=fromTop?index:Height-index-1;
   for(int x=0;x<right;x++)if(Difference(_pixels,start,_pixels,(y*Width+x)*4)>2)return index;
  }
  return Height;
 }
 internal Match?LocateAcrossBlank(ManualScrollFrame current,ScrollCaptureDirection direction,int minimumOverlapRows,int?expectedRows)
 {
  if(Width!=current.Width||Height!=current.Height||!IsBlank&&!current.IsBlank)return null;
  bool growing=direction==ScrollCaptureDirection.Down;
  int observedEdge=growing?(Height-1)*Width*4:0,blankEdge=growing?0:(Height-1)*Width*4;
  // The edge rows that meet across the scroll must share the blank colour.
  if(Difference(_pixels,observedEdge,current._pixels,blankEdge)>2)return null;
  int overlap=Math.Min(growing?BlankEdges.Bottom:BlankEdges.Top,growing?current.BlankEdges.Top:current.BlankEdges.Bottom);
  if(overlap<minimumOverlapRows)return null;
  // Height 1000, overlap 300, minimum 100 and expected 800 allow 700..900 and give 800. Without an
  // expected value the shift is 700.
  int minimumShift=Height-overlap,maximumShift=Height-minimumOverlapRows,shift=Math.Max(minimumShift,Math.Min(expectedRows??0,maximumShift));
  // Downward scrolls give positive shifts and upward scrolls negative ones, both at confidence 1.
  return shift>maximumShift?null:new(growing?shift:-shift,1);
 }
 internal ManualScrollFrame(PixelImage bitmap)
 {
  Width=bitmap.Width;Height=bitmap.Height;
  _pixels=ArrayPool<byte>.Shared.Rent(checked(Width*Height*4));bitmap.Pixels.CopyTo(_pixels,0);
  _hashes=new ulong[BandCount][];int right=Width-(Width>=80?Math.Clamp(Width/80,10,24):0);
  for(int band=0;band<BandCount;band++)
  {
   int minimumX=band*right/BandCount,maximumX=(band+1)*right/BandCount;
   ulong[] hashes=_hashes[band]=new ulong[Height];
   for(int y=0;y<Height;y++)
   {
    ulong hash=1469598103934665603UL;bool hasEdge=false;int row=(y*Width+minimumX)*4;
    for(int x=minimumX;x<maximumX;x++)
    {
     // A band's row is hashed only if some pixel differs from the band's first pixel by at least
     // 24. Flat rows store 0, which the matcher treats as having no hash.
     int pixel=(y*Width+x)*4;hasEdge|=Difference(_pixels,row,_pixels,pixel)>=24;
     for(int channel=0;channel<3;channel++)hash=(hash^_pixels[pixel+channel])*1099511628211UL;
    }
    hashes[y]=hasEdge?hash:0;
   }
  }
 }
}
