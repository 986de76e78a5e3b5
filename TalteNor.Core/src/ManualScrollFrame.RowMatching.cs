/*
 * Finds how many rows content moved between the previous and the current frame, and detects header
 * and footer rows that stay fixed. Locate votes for shifts by matching row hashes per band. It
 * then checks the top candidates pixel by pixel with IsExactOverlap or Verify and rejects near
 * ties. FindFixedRegions compares rows in place and trims the stable runs with RefineFixedEdge. It
 * accepts them only if Locate still finds a nonzero shift in the rows between.
 */
using System.Buffers;
using System.Collections.Concurrent;
namespace TalteNor.Core;
internal sealed partial class ManualScrollFrame
{
 internal readonly record struct Match(int Shift,double Confidence);
 internal Match?Locate(ManualScrollFrame current,int minimumOverlapRows,int excludedTopRows=0,
  int excludedBottomRows=0)
 {
  if(Width!=current.Width||Height!=current.Height)return null;
  int contentTop=excludedTopRows,contentBottom=Height-excludedBottomRows;
  bool sparse=HasFewTexturedRows(contentTop,contentBottom,minimumOverlapRows/2)||
   current.HasFewTexturedRows(contentTop,contentBottom,minimumOverlapRows/2);
  // Votes are indexed by shift+Height-1, covering shifts -(Height-1)..Height-1. firstRows and
  // lastRows track the span of current rows that support each shift.
  int[]votes=new int[Height*2-1],uniqueVotes=new int[votes.Length],firstRows=
   Enumerable.Repeat(int.MaxValue,votes.Length).ToArray(),lastRows=new int[votes.Length];
  foreach(int band in Enumerable.Range(0,BandCount))
  {
   var candidatesByHash=new Dictionary<ulong,List<int>>();
   var occurrences=new Dictionary<ulong,int>();
   for(int row=contentTop;row<contentBottom;row++)
   {
    // occurrences counts each hash in the current frame, and candidatesByHash lists its rows in
    // the previous frame. Zero hashes are skipped in both.
    if(current._hashes[band][row]is var currentHash and not 0)
     occurrences[currentHash]=occurrences.GetValueOrDefault(currentHash)+1;
    if(_hashes[band][row]is var hash and not 0)
    {
     if(!candidatesByHash.TryGetValue(hash,out var candidateRows))candidatesByHash.Add(hash,
      candidateRows=new List<int>());
     candidateRows.Add(row);
    }
   }
   for(int currentRow=contentTop;currentRow<contentBottom;currentRow++)
    if(candidatesByHash.TryGetValue(current._hashes[band][currentRow],out var rows)&&
     rows.Count<=8)foreach(int oldRow in rows)
    {
     // A positive shift means this content sat lower, at oldRow, in the previous frame, as when
     // scrolling down.
     int shift=oldRow-currentRow,overlap=contentBottom-contentTop-Math.Abs(shift);
     if(overlap<minimumOverlapRows)continue;
     int voteIndex=shift+Height-1;votes[voteIndex]+=8/rows.Count;
     // Unique votes need the hash to occur once in each frame, so reaching 24 takes at least three
     // such matches.
     if(rows.Count==1&&occurrences[current._hashes[band][currentRow]]==1)uniqueVotes[voteIndex]+=8;
     firstRows[voteIndex]=Math.Min(firstRows[voteIndex],currentRow);
     lastRows[voteIndex]=Math.Max(lastRows[voteIndex],currentRow);
    }
  }
  // A candidate needs 24 votes and 24 unique votes. Unless either frame is sparse, its supporting
  // rows must also span half the minimum overlap. Only the top six by votes go on to the pixel
  // checks.
  var candidates=Enumerable.Range(0,votes.Length).Where(i=>votes[i]>=24&&uniqueVotes[i]>=24&&
   (lastRows[i]-firstRows[i]>=minimumOverlapRows/2||sparse)).OrderByDescending(i=>votes[i]).Take(6)
   .Select(i=>(shift:i-Height+1,votes:votes[i],unique:uniqueVotes[i],
    confidence:sparse&&IsExactOverlap(current,i-Height+1,contentTop,contentBottom)?1:
     Verify(current,i-Height+1,contentTop,contentBottom))).Where(i=>i.confidence>=.94)
   .OrderByDescending(i=>i.unique*i.confidence).ThenByDescending(i=>i.votes).ToArray();
  if(candidates.Length==0)return null;
  var top=candidates[0];
  // Returns nothing when the runner-up is within 0.01 confidence and the leader has less than
  // twice its unique votes and less than twice its votes.
  if(candidates.Length>1&&top.confidence-candidates[1].confidence<.01&&
   top.unique<candidates[1].unique*2&&top.votes<candidates[1].votes*2)return null;
  return new(top.shift,top.confidence);
 }
 private bool HasFewTexturedRows(int top,int bottom,int maximumRows)
 {
  // True when 1..maximumRows rows have any nonzero band hash. With a minimum overlap of 100, that
  // means at most 50 rows.
  int rows=0;for(int y=top;y<bottom;y++)if(_hashes.Any(band=>band[y]!=0)&&++rows>maximumRows)
   return false;return rows>0;
 }
 internal bool IsExactOverlap(ManualScrollFrame current,int shift,int contentTop,int contentBottom)
 {
  // Takes the current rows y whose previous-frame row y+shift lies in the content range. Shift 300
  // over rows 0..1000 compares current rows 0..699 with previous rows 300..999.
  int minimumY=Math.Max(contentTop,contentTop-shift),maximumY=Math.Min(contentBottom,contentBottom-shift);
  int right=Width-(Width>=80?Math.Clamp(Width/80,10,24):0);
  for(int y=minimumY;y<maximumY;y++)for(int x=0;x<right;x++)
   if(Difference(_pixels,((y+shift)*Width+x)*4,current._pixels,(y*Width+x)*4)>2)return false;
  return true;
 }
 internal bool IsConsistentAtShift(ManualScrollFrame current,int shift)=>
  Math.Abs(shift)<Height&&(IsExactOverlap(current,shift,0,Height)||Verify(current,shift,0,Height)>=.94);
 private readonly record struct TileEvidence(int Edges,int Matching)
 {
  internal double Score=>Edges==0?0:(double)Matching/Edges;
 }
 private double Verify(ManualScrollFrame current,int shift,int contentTop,int contentBottom)
 {
  int minimumY=Math.Max(contentTop,contentTop-shift),maximumY=Math.Min(contentBottom,contentBottom-shift);
  int right=Width-(Width>=80?Math.Clamp(Width/80,10,24):0);
  // Splits the rows into 24-row tiles per band and samples every second row and column. A sample
  // counts only where either frame has a horizontal step of at least 18, and it matches if the
  // frames differ there by at most 24.
  int tilesPerBand=(maximumY-minimumY+23)/24;
  var evidence=new TileEvidence[BandCount*tilesPerBand];int matchingBand0Tiles=0;
  for(int band=0;band<BandCount;band++)
  {
   int minimumX=band*right/BandCount,maximumX=(band+1)*right/BandCount;
   for(int tile=0;tile<tilesPerBand;tile++)
   {
    int edges=0,matching=0;int startY=minimumY+tile*24;
    for(int y=startY;y<Math.Min(maximumY-1,startY+24);y+=2)
     for(int x=minimumX;x<maximumX-1;x+=2)
     {
      int previousPixel=((y+shift)*Width+x)*4,currentPixel=(y*Width+x)*4;
      bool edge=Difference(_pixels,previousPixel,_pixels,previousPixel+4)>=18||
       Difference(current._pixels,currentPixel,
        current._pixels,currentPixel+4)>=18;
      if(!edge)continue;edges++;
      if(Difference(_pixels,previousPixel,current._pixels,currentPixel)<=24)matching++;
     }
    evidence[band*tilesPerBand+tile]=new(edges,matching);
    // Counts band-0 tiles with at least 8 edges that match at least 94%.
    if(band==0&&edges>=8&&matching>=edges*.94)matchingBand0Tiles++;
   }
  }
  double weights=0,weightedMatching=0;int totalEdges=0,innerConsistentTiles=0,consistentTiles=0;
  int firstConsistentTile=int.MaxValue,lastConsistentTile=0;
  for(int band=0;band<BandCount;band++)
  {
   int badTiles=0;
   for(int tile=0;tile<tilesPerBand;tile++)
   {
    var item=evidence[band*tilesPerBand+tile];
    if(item.Edges>=8&&item.Score<.85)badTiles++;
   }
   // Leaves out bands 6 and 7 when 80% of their tiles mismatch while band 0 has well-matching
   // tiles for at least 65% of the tile count.
   if(band>=6&&badTiles>=tilesPerBand*.8&&matchingBand0Tiles>=tilesPerBand*.65)continue;
   for(int tile=0;tile<tilesPerBand;tile++)
   {
    var item=evidence[band*tilesPerBand+tile];
    if(item.Edges<8)continue;
    // Each tile with at least 8 edges joins a weighted average, weighted by its edge count capped
    // at 32.
    int weight=Math.Min(32,item.Edges);totalEdges+=item.Edges;weights+=weight;weightedMatching+=weight*item.Score;
    if(item.Score>=.94)
    {
     // consistentTiles counts well-matching tiles in any band, and innerConsistentTiles counts
     // those in bands 1 to 6.
     consistentTiles++;if(band>0&&band<BandCount-1)innerConsistentTiles++;
     firstConsistentTile=Math.Min(firstConsistentTile,tile*24);
     lastConsistentTile=Math.Max(lastConsistentTile,tile*24);
    }
   }
  }
  if(totalEdges<64||weights==0)return 0;
  double renderedScore=weightedMatching/weights;
  if(renderedScore>=.94)return renderedScore;
  int requiredTextSpan=Math.Min(96,(maximumY-minimumY)/3);
  // A score of at least 0.65 still passes when six tiles match well, two of them in inner bands,
  // spread over min(96, a third of the rows). The result maps to just under 0.94..0.97, so 0.80
  // becomes 0.955.
  return renderedScore>=.65&&consistentTiles>=6&&innerConsistentTiles>=2&&
   lastConsistentTile-firstConsistentTile>=requiredTextSpan?.94+(renderedScore-.65)*.1:0;
 }
 internal(int Top,int Bottom)?FindFixedRegions(ManualScrollFrame current,int minimumOverlapRows)
 {
  if(Width!=current.Width||Height!=current.Height)return null;
  var stable=new bool[Height];
  int right=Width-(Width>=80?Math.Clamp(Width/80,10,24):0);
  // 988 usable columns give step 3 and 330 samples.
  int columnStep=Math.Max(1,right/320),topRows,bottomRows;
  for(int y=0;y<Height;y++)
  {
   int different=0,sampled=0;
   for(int x=0;x<right;x+=columnStep)
   {
    int pixel=(y*Width+x)*4;
    if(Difference(_pixels,pixel,current._pixels,pixel)>12)different++;
    sampled++;
   }
   // A row is stable when at most 0.5% of samples changed by more than 12, so one of 330 samples
   // may differ.
   stable[y]=different*200<=sampled;
  }
  for(topRows=0;topRows<Height&&stable[topRows];topRows++){}
  // A frame that is stable throughout shows no movement.
  if(topRows==Height)return null;
  for(bottomRows=0;bottomRows<Height-topRows&&stable[Height-bottomRows-1];bottomRows++){}
  topRows=RefineFixedEdge(topRows,true,right,columnStep);
  bottomRows=RefineFixedEdge(bottomRows,false,right,columnStep);
  if((topRows==0&&bottomRows==0)||Height-topRows-bottomRows<=minimumOverlapRows)return null;
  var match=Locate(current,minimumOverlapRows,topRows,bottomRows);
  // The fixed rows count only if the rows between them are found to have moved.
  return match is not null&&match.GetValueOrDefault().Shift!=0?(topRows,bottomRows):null;
 }
 private int RefineFixedEdge(int rows,bool fromTop,int right,int step)
 {
  const int minimumStableRows=8;
  // Runs of fewer than 8 rows, or with fewer than two textured rows, are not treated as fixed.
  if(rows<minimumStableRows)return 0;
  int regionStart=fromTop?0:Height-rows,regionEnd=fromTop?rows:Height,texturedRows=0;
  for(int y=regionStart;y<regionEnd;y++)if(_hashes.Any(band=>band[y]!=0))texturedRows++;
  if(texturedRows<2)return 0;
  // Shrinks the run towards 8 rows and stops where at least 80% of samples differ by 3 or more
  // between the run's edge row and the next row outside it. If no such boundary is found, the full
  // run is kept.
  for(int stableRows=rows;stableRows>=minimumStableRows;stableRows--)
  {
   int y=fromTop?stableRows:Height-stableRows;
   if(y<=0||y>=Height)continue;int different=0,sampled=0;
   for(int x=0;x<right;x+=step)
   {
    if(Difference(_pixels,((y-1)*Width+x)*4,_pixels,(y*Width+x)*4)>=3)different++;
    sampled++;
   }
   if(different*5>=sampled*4)return stableRows;
  }
  return rows;
 }
 private static int Difference(byte[]a,int p,byte[]b,int q)=>
  Math.Abs(a[p]-b[q])+Math.Abs(a[p+1]-b[q+1])+Math.Abs(a[p+2]-b[q+2]);
 /// <summary>
 /// The flag returns the buffer to the pool only once.
 /// </summary>
 public void Dispose(){if(_disposed)return;_disposed=true;ArrayPool<byte>.Shared.Return(_pixels);}
}
