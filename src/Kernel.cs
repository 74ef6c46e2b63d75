/*
 * Splits a count of work items across up to 32 GPU devices and defines three ComputeSharp shaders,
 * each of which handles one slice of work located by a partition offset plus a dispatch offset.
 * The pairwise kernel writes squared distances between descriptors of six ints each. The cross
 * kernel writes, for each 64-wide block, the index and distance of the nearest descriptor. The
 * scoring kernel writes the best of 64 generated candidates per cell.
 */
using ComputeSharp;
using System.Text.Json;
static class GpuPartitions
{
 internal readonly record struct Range(int Device,int Offset,int Count);
 /// <summary>
 /// Cuts total into contiguous ranges at floor(total*i/active), so range sizes differ by at most
 /// one; for total 10 and 3 devices this gives offsets 0, 3 and 6 with counts 3, 3 and 4.
 /// </summary>
 internal static Range[] Plan(int total,int devices)
 {
  if(total<1||devices<1||devices>32)throw new ArgumentException("Invalid GPU partition size");
  // When there are fewer items than devices, each range holds exactly one item, so no range is
  // empty.
  var active=Math.Min(total,devices);
  return Enumerable.Range(0,active).Select(i=>{
   // The product is computed in long so that total*(i+1) cannot overflow before the division.
   long first=(long)total*i/active;
   long end=(long)total*(i+1)/active;
   return new Range(i,(int)first,(int)end-(int)first);
  }).ToArray();
 }
}
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
readonly partial struct DescriptorDistanceKernel(ReadOnlyBuffer<int>input,ReadWriteBuffer<int>output,int count,int partitionOffset,int offset):IComputeShader{public void Execute(){int i=ThreadIds.X+offset,global=i+partitionOffset,a=global/count,b=global%count,d=0;for(int k=0;k<6;k++){int delta=input[a*6+k]-input[b*6+k];d+=delta*delta;}output[i]=d;}}
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
readonly partial struct CrossDescriptorKernel(ReadOnlyBuffer<int>input,ReadWriteBuffer<int>output,int rightCount,int partitionOffset,int offset):IComputeShader{public void Execute(){int local=ThreadIds.X+offset,chunk=local+partitionOffset,first=256*(rightCount/64);bool isLeft=chunk<first;int c=isLeft?chunk:chunk-first,width=isLeft?rightCount/64:4,row=c/width,start=c%width*64,a=isLeft?row:256+row,best=start;
// Distance starts at int.MaxValue so the first candidate is always taken, and only a strictly
// smaller distance replaces it, so ties keep the earlier index. For example, with rightCount 128,
// first is 512, so chunk 515 is a right-side chunk: c is 3, row is 0 and start is 192, which
// compares descriptor 256 with descriptors 192 to 255.
int distance=int.MaxValue;for(int j=start;j<start+64;j++){int b=isLeft?256+j:j,d=0;for(int k=0;k<6;k++){int delta=input[a*6+k]-input[b*6+k];d+=delta*delta;}if(d<distance){best=j;distance=d;}}output[local*2]=best;output[local*2+1]=distance;}}
[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
readonly partial struct WorldWinnerKernel(ReadWriteBuffer<int>output,int seed,int baseTile,int candidatesPerTile,int partitionOffset,int offset):IComputeShader{public void Execute(){
// Each thread scores 64 consecutive candidates, so cell n covers candidates 64n to 64n+63. The
// tile cycles through 16 values, and tiles 0 to 3 use an elevation target of 4000 instead of 3000. The
// seed is mixed by multiply, xor and repeated LCG steps.
int cell=ThreadIds.X+offset,global=cell+partitionOffset,start=global*64,tile=(baseTile+start/candidatesPerTile)%16,best=start,score=-2147483647;for(int k=0;k<64;k++){int i=start+k;uint s=(uint)(i+1)*747796405u^(uint)seed;s=s*1664525u+1013904223u;int orchard=4000+(int)(s%4001u);s=s*1664525u+1013904223u;int civic=3000+(int)(s%2001u);s=s*1664525u+1013904223u;int elevation=2000+(int)(s%4001u);s=s*1664525u+1013904223u;int exposure=(int)(s%4u),value=10000000-Hlsl.Abs(orchard-6000)*100-Hlsl.Abs(civic-4000)*120-Hlsl.Abs(elevation-(tile<4?4000:3000))*80+(exposure==2?160000:0);if(value>score){best=i;score=value;}}output[cell*2]=best;output[cell*2+1]=score;}}
