/*
 * Keeps a draggable window on screen and a saved per-item buffer of ingredient counts with their
 * speed-up points. Storage refills the buffer up to each logistics target. A batch's speed factor
 * comes from the lowest average points per unit across its inputs. Completing a batch first adds
 * all outputs to a scratch copy of the storage grids, and only when every check passes are inputs
 * consumed and the copy written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.AIOAssembler {
  internal sealed class WindowDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler {
    internal RectTransform Window;
    public void OnDrag(UnityEngine.EventSystems.PointerEventData e) {
      Vector2 p = Window.anchoredPosition + e.delta;
      // The window stays fully on screen: x runs from 0 to the screen width minus the window
      // width, and y from 0 down to the window height minus the screen height.
      p.x = Mathf.Clamp(p.x, 0, Mathf.Max(0, Screen.width - Window.rect.width));
      p.y = Mathf.Clamp(p.y, Mathf.Min(0, Window.rect.height - Screen.height), 0);
      Window.anchoredPosition = p;
    }
  }
  internal sealed class IngredientBuffer {
    readonly Dictionary<int,Stack> items=new Dictionary<int,Stack>(); internal IEnumerable<int> Items { get { return items.Keys; } }
    /// <summary>
    /// A missing item yields the default stack, so it reads as zero count and zero points.
    /// </summary>
    internal int Read(int item,out int points) { Stack s; items.TryGetValue(item,out s); points=s.Points; return s.Count; }
    internal int Count(int item) { int p; return Read(item,out p); }
    internal void Set(int item,int count,int points) { if(count==0) items.Remove(item); else items[item]=new Stack{Count=count,Points=points}; }
    /// <summary>
    /// Points are split evenly, with the remainder given to the last units. For example, 10 points
    /// over 4 units, asking for 3, gives 2*3 + max(0, 2-1) = 7.
    /// </summary>
    internal int PointsFor(int item,int count) { int p; int c=Read(item,out p); return c==0?0:(p/c*count+Math.Max(0,p%c-(c-count))); }
    /// <summary>
    /// Taking the whole stack subtracts exactly all its points, so the entry is removed.
    /// </summary>
    internal void Consume(int item,int count) { var s=items[item]; Set(item,s.Count-count,s.Points-PointsFor(item,count)); }
    internal void Write(BinaryWriter writer) { writer.Write(items.Count); foreach(var kv in items) { writer.Write(kv.Key);writer.Write(kv.Value.Count);writer.Write(kv.Value.Points);} }
    /// <summary>
    /// Loaded entries join whatever the buffer already holds, and an item that is already present
    /// counts as a duplicate.
    /// </summary>
    internal void Read(BinaryReader reader) { int c=reader.ReadInt32(); if(c<0||c>65536) throw new InvalidDataException("Invalid AIO ingredient buffer size.");
      for(int i=0;i<c;i++) { int item=reader.ReadInt32(),count=reader.ReadInt32(),points=reader.ReadInt32(); if(item<=0||count<=0||points<0||items.ContainsKey(item)) throw new InvalidDataException("Invalid AIO ingredient buffer entry.");
        Set(item,count,points); } }
    private struct Stack { public int Count,Points; }
  }
  internal sealed class NativeStorage {
    StorageComponent scratch;
    internal static int OutputStock(StorageComponent storage,int item,out long points) { long total=0;points=0;
      for(int i=0;i<storage.size;i++) { var g=storage.grids[i]; if(g.itemId==item&&g.count>0) { total+=g.count; points+=g.inc; } }
      return (int)Math.Min(int.MaxValue,total); }
    internal static void RefillFromStorage(StorageComponent storage,AssemblyLine line) {
      var items=line.LogisticsItems();
      for(int i=0;i<items.Count;i++) {
        int item=items[i],target,buffered,points,add,take;
        line.LogisticsRule(item,out target,out _,false);
        if(target<=0) continue;
        buffered=line.Ingredients.Read(item,out points);
        add=target-buffered;
        // A buffer already at or above its target gives a negative add and is skipped. The last
        // cap keeps take at most a tenth of the room left below int.MaxValue for points.
        take=Math.Min(add,Math.Min(storage.GetItemCount(item),(int.MaxValue-points)/10));
        if(take<=0) continue;
        int added=storage.TakeItem(item,take,out int takenInc);
        if(added>0) line.Ingredients.Set(item,buffered+added,points+takenInc);
      }
    }
    internal static float SpeedForBatch(IngredientBuffer buffer,BatchRecipe recipe,int multiplier) {
      if(!recipe.SpeedupOnly||Cargo.accTableMilli==null||Cargo.accTableMilli.Length==0) return 1f;
      int low=Math.Min(10,Cargo.accTableMilli.Length-1);bool any=false;
      foreach(var change in recipe.Changes) {
        int required=change.Input;if(required<=0) continue;
        // Each input needs its full count buffered. The minimum over inputs of the integer average
        // points per unit picks the table index, capped at 10.
        if(required>buffer.Count(change.Item)) return 1f;any=true;low=Math.Min(low,buffer.PointsFor(change.Item,required)/required);
        if(low<=0) return 1f;
      }
      return any?1f+(float)Cargo.accTableMilli[low]:1f;
    }
    internal static bool HasInputs(IngredientBuffer buffer,BatchRecipe recipe,int multiplier) { foreach(var c in recipe.Changes) if(c.Input>0&&buffer.Count(c.Item)<c.Input) return false;return true; }
    public bool TryComplete(StorageComponent storage,BatchRecipe recipe,int multiplier,AssemblyLine line) {
      if(multiplier<1||multiplier>BatchRecipe.MaximumMultiplier) throw new ArgumentOutOfRangeException("multiplier");
      if(storage==null||storage.size<=0||storage.grids==null||storage.grids.Length<storage.size) return false;
      var buffer=line.Ingredients;
      // Every output item must index itemStackCount, each scaled output must fit in an int, and
      // every input must be buffered. Otherwise nothing is changed.
      foreach(var c in recipe.Changes) if(StorageComponent.itemStackCount==null||c.Item>=StorageComponent.itemStackCount.Length||(long)c.Output*multiplier>int.MaxValue||(c.Input>0&&buffer.Count(c.Item)<c.Input)) return false;
      // The scratch storage is kept between calls and rebuilt only when the size changes.
      if(scratch==null||scratch.size!=storage.size) scratch=new StorageComponent(storage.size);
      scratch.type=storage.type;scratch.bans=storage.bans;Array.Copy(storage.grids,scratch.grids,storage.size);
      foreach(var change in recipe.Changes) { int output=change.Output*multiplier;if(output>0) { if(scratch.AddItem(change.Item,output,0,out _,false)!=output) return false;
          // A batch also fails if its output item then occupies more than OutputSlotsPerProduct grids.
          int stacks=0;for(int i=0;i<scratch.size;i++) if(scratch.grids[i].itemId==change.Item&&scratch.grids[i].count>0) if(++stacks>AssemblyLine.OutputSlotsPerProduct) return false;
        } }
      // Inputs are consumed only after all outputs are known to fit. The copy back then publishes
      // the trial grids and resets the storage's search hints.
      foreach(var change in recipe.Changes) if(change.Input>0) buffer.Consume(change.Item,change.Input);
      Array.Copy(scratch.grids,storage.grids,storage.size);storage.searchStart=0;storage.lastEmptyItem=storage.lastFullItem=-1;storage.NotifyStorageChange();return true;
    }
  }
}
