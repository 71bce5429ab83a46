/*
 * Schedules timed presentation steps, each tied to an id and a set of channel bits, so steps
 * touching the same id and channel play one after another. Creating a Presentation makes it the
 * single PresentationQueue's current scope, nested under any scope already open; nodes are placed
 * relative to the scope's begin plus its moving cursor. Closing a nested scope only hands control
 * back to its parent. Closing the outermost one merges all nested scopes into it, delays the batch
 * past conflicting queued or running nodes and queues it. Update then runs each node's action once
 * the clock reaches its time.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    /// <summary>
    /// One scheduled step. Its time is absolute on the UnityEngine clock, a nonzero length keeps it
    /// running after its action fires, and released set to false keeps it running past its end
    /// until set back to true.
    /// </summary>
    public class PresentationNode : IComparable<PresentationNode>
    {
        public IID iid;
        public PresentationChannel channel;
        public float time;
        public float length;
        public Action action;
        public int counter;
        public bool released = true;

        public PresentationNode(IID iid, PresentationChannel channel, float time, float length, Action action)
        {
            this.iid = iid;
            this.channel = channel;
            this.time = time;
            this.length = length;
            this.action = action;
            // Taken from the global counter, so a PresentationQueue must be constructed before any
            // node; it records creation order for tie-breaking.
            this.counter = PresentationQueue.IncrementCounter();
        }
        
        /// <summary>
        /// Orders by time, then by creation counter, so nodes due at the same time run in the order
        /// they were created; a null other sorts first.
        /// </summary>
        public int CompareTo(PresentationNode other)
        {
            if (other == null)
                return 1;

            if (time < other.time)
                return -1;
            else
                if (time > other.time)
                   return 1;

            if (counter < other.counter)
                return -1;
            else
                if (counter > other.counter)
                   return 1;

            return 0;
        }
    }


    /// <summary>
    /// A scope of nodes and nested scopes: begin is its absolute start, and offsetTime is a cursor
    /// relative to begin after which new nodes are usually placed.
    /// </summary>
    public class Presentation : IDisposable
    {
        public Presentation parent;
        /// <summary>
        /// Nested scopes not yet merged; null when there are none.
        /// </summary>
        public List<Presentation> children;
        /// <summary>
        /// Nodes grouped by iid; null until the first node is added or a child's nodes are merged
        /// in.
        /// </summary>
        public Dictionary<IID, List<PresentationNode>> nodes;
        public float begin;
        public float offsetTime;
        /// <summary>
        /// False for NullInstance and after Dispose or Cancel; every method that changes state,
        /// except ShiftBeginTimeBackwards, does nothing while it is false.
        /// </summary>
        bool active;


        /// <summary>
        /// When the game is not presenting, callers get the shared inactive NullInstance, whose
        /// calls do nothing and whose Sequence calls return null, so they need no separate branch.
        /// </summary>
        public static Presentation Build(SGame sgame, string desc = "")
        {
            if (sgame.IsPresentation)
                return new Presentation(desc);

            return NullInstance;
        }

        /// <summary>
        /// Leaves active false; only NullInstance is built this way.
        /// </summary>
        Presentation()
        {
        }

        public Presentation(string desc)
        {
            active = true;
            begin = UnityEngine.Time.time;
            offsetTime = 0;
            DebugDesc = desc;
            // Registering makes this the queue's current scope and the child of any scope already
            // open; each instance must later be disposed or cancelled in reverse order of opening,
            // or the queue's checks fail.
            PresentationQueue.Instance.Open(this);
        }


        /// <summary>
        /// Called by the queue when a scope opens inside this one.
        /// </summary>
        public void AddChild(Presentation child)
        {
            if (!active)
                return;

            child.parent = this;

            if (children == null)
                children = new List<Presentation>();
            children.Add(child);

            // Ensure the begin of the child is at least the current time of parent.
            child.begin = XMath.Max(child.begin, begin + offsetTime);
        }

        /// <summary>
        /// Used by Cancel so a cancelled scope's nodes are never merged into this one.
        /// </summary>
        public void RemoveChild(Presentation child)
        {
            if (!active)
                return;

            if (!XDebug.Verify(children != null))
                return;

            children.Remove(child);
        }


        /// <summary>
        /// Hands the scope back to the queue; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!active)
                return;
            
            active = false;
            PresentationQueue.Instance.Close(this);
        }

        /// <summary>
        /// Leaves the scope without merging, so its nodes are dropped rather than played.
        /// </summary>
        public void Cancel()
        {
            if (!active)
                return;

            active = false;
            PresentationQueue.Instance.Cancel(this);
        }

        public void MergeChildren()
        {
            if (!active)
                return;

            PresentationQueue.MergeChildren(this);
        }


        /// <summary>
        /// Node times are absolute: scope begin plus cursor plus the requested begin, e.g. begin
        /// 10, cursor 2 and requested 0.5 give 12.5. Grouping by iid serves the overlap checks done
        /// at merge time.
        /// </summary>
        PresentationNode sequence(IID iid, PresentationChannel channel, float begin, float length, Action action, bool released = true)
        {
            if (active == false)
                return null;

            if (nodes == null)
                nodes = new Dictionary<IID, List<PresentationNode>>();

            List<PresentationNode> list;
            if (!nodes.TryGetValue(iid, out list))
            {
                list = new List<PresentationNode>();
                nodes.Add(iid, list);
            }

            PresentationNode node = new PresentationNode(iid, channel, this.begin + this.offsetTime + begin, length, action);
            node.released = released;
            list.Add(node);

            return node;
        }
        /// <summary>
        /// A node with no action, used to occupy the id and channel for the given span so later
        /// conflicting nodes are delayed past it.
        /// </summary>
        public PresentationNode Block(IID iid, PresentationChannel channel, float begin = 0f, float length = 0f)
        {
            return sequence(iid, channel, begin, length, null);
        }
        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, Action action)
        {
            return sequence(iid, channel, begin, length, action);
        }
        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool release, Action action)
        {
            return sequence(iid, channel, begin, length, action, release);
        }
        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin, float length, bool released)
        {
            return sequence(iid, channel, begin, length, null, released);
        }
        /// <summary>
        /// Overloads without a channel use PresentationChannel.All; those without a length use 0.
        /// </summary>
        public PresentationNode Sequence(IID iid, float begin, float length, Action action)
        {
            return sequence(iid, PresentationChannel.All, begin, length, action);
        }
        public PresentationNode Sequence(IID iid, PresentationChannel channel, float begin = 0f, Action action = null)
        {
            return sequence(iid, channel, begin, 0, action);
        }
        public PresentationNode Sequence(IID iid, float begin, Action action)
        {
            return sequence(iid, PresentationChannel.All, begin, 0, action);
        }


        /// <summary>
        /// Latest end of this scope's own nodes relative to begin, never below 0; nested scopes
        /// count only once merged. E.g. begin 10 with nodes ending at 12 and 13.5 gives 3.5.
        /// </summary>
        public float GetLastNodeEndTime(Func<IID, PresentationChannel, bool> filter = null)
        {
            if (!active)
                return 0;

            float endtime = begin;

            if (nodes != null)
            {
                foreach (KeyValuePair<IID, List<PresentationNode>> kv in nodes)
                {
                    foreach (PresentationNode node in kv.Value)
                    {
                        if (filter == null || filter(node.iid, node.channel))
                        {
                            float nodeend = node.time + node.length;
                            if (nodeend > endtime)
                                endtime = nodeend;
                        }
                    }
                }
            }

            return endtime - begin;
        }

        public float CurrentTime
        {
            get
            {
                return this.offsetTime;
            }
        }

        public void SetCurrentTime(float timeOffset)
        {
            if (!active)
                return;

            offsetTime = timeOffset;
        }

        public void IncrementCurrentTime(float timeOffset)
        {
            if (!active)
                return;

            offsetTime += timeOffset;
        }

        /// <summary>
        /// Moves the scope, its nodes and all nested scopes earlier by the same amount, keeping
        /// their relative timing; negative shifts are rejected. The cursor is relative to begin, so
        /// it stays as is.
        /// </summary>
        public void ShiftBeginTimeBackwards(float shiftTime = 0)
        {
            if (!XDebug.Verify(shiftTime >= 0))
                return;

            begin -= shiftTime;
          
            if (nodes != null)
            {
                foreach (List<PresentationNode> list in nodes.Values)
                {
                    foreach (PresentationNode node in list)
                    {
                        node.time -= shiftTime;
                    }
                }
            }
          

            if (children != null)
            {
                foreach (Presentation child in children)
                {
                    child.ShiftBeginTimeBackwards(shiftTime);
                }
            }
        }

        /// <summary>
        /// Merges nested scopes first so their nodes count, then moves the cursor to the last end
        /// plus timeOffset, clamped at 0 when the offset is negative.
        /// </summary>
        public void UpdateTimeToCurrent(float timeOffset = 0)
        {
            if (!active)
                return;

            MergeChildren();

            float endtime = GetLastNodeEndTime();

            SetCurrentTime(XMath.Max(0, endtime + timeOffset));
        }

        /// <summary>
        /// Same, but only nodes passing the filter set the cursor and no extra offset is added.
        /// </summary>
        public void UpdateTimeToCurrent(Func<IID, PresentationChannel, bool> filter)
        {
            if (!active)
                return;

            MergeChildren();

            SetCurrentTime(GetLastNodeEndTime(filter));
        }

        public string DebugDesc
        {
            get
          {
            return ""; 
            }
            set
            {
            }
        }

        public bool IsActive
        {
            get
            {
                return active;
            }
        }

        public static Presentation NullInstance = new Presentation();
    }

    /// <summary>
    /// Holds pending nodes in time order, nodes still running, and the chain of open scopes through
    /// current.
    /// </summary>
    public class PresentationQueue
    {
        PriorityQueue<PresentationNode> pqueue = new PriorityQueue<PresentationNode>();
        List<PresentationNode> running = new List<PresentationNode>();
        int counter;

        Presentation current;
        /// <summary>
        /// Earliest start for newly opened scopes; only UpdateTimeToCurrent moves it, and only
        /// forward.
        /// </summary>
        float begin;

        /// <summary>
        /// Set by the constructor, so the most recently constructed queue is the one every
        /// Presentation and node uses.
        /// </summary>
        static PresentationQueue instance;

        public static PresentationQueue Instance { get { return instance; } }
        public static bool IsInstantiated { get { return instance != null; } }

        public PresentationQueue()
        {
            instance = this;
        }

        public static int IncrementCounter()
        {
            return instance.counter++;
        }


        public Presentation Current { get { return current; } }

        /// <summary>
        /// True only when no scope is open and nothing is pending or running.
        /// </summary>
        public bool Empty { get { return current == null && pqueue.Count == 0 && running.Count == 0; } }

        /// <summary>
        /// Nests the new scope under the open one and makes it current; its begin is raised to at
        /// least the queue's begin.
        /// </summary>
        public void Open(Presentation presentation)
        {
            if (current != null)
            {
                current.AddChild(presentation);
            }              

            current = presentation;
            presentation.begin = XMath.Max(presentation.begin, begin);
        }
        /// <summary>
        /// Only the current scope may be cancelled; it is detached from its parent so its nodes are
        /// never merged, and the parent becomes current again.
        /// </summary>
        public void Cancel(Presentation presentation)
        {
            // If this does not hold, there is a call to Presentation end which is missing.
            if (!XDebug.Verify(current == presentation))
                return;

            if (presentation.parent != null)
            {
                presentation.parent.RemoveChild(presentation);
            }

            current = presentation.parent;
        }

        /// <summary>
        /// An outermost scope is merged into the queue, which also clears current. A nested scope
        /// keeps its nodes until the parent merges it; only the parent's cursor advances to the
        /// child's end. E.g. parent begin 10 cursor 1, child begin 11 cursor 3: child end 14
        /// exceeds 11, so the parent cursor becomes 4.
        /// </summary>
        public void Close(Presentation presentation)
        {
            // If this does not hold, there is a call to Presentation end which is missing.
            if (!XDebug.Verify(current == presentation))
                return;

            if (presentation.parent == null)
            {
                mergeToTrunk(presentation);
                return;
            }

            current = presentation.parent;

            if (presentation.begin + presentation.offsetTime > current.begin + current.offsetTime)
            {
                current.offsetTime = (presentation.begin + presentation.offsetTime) - current.begin;
            }
        }

        /// <summary>
        /// Largest delay needed so no node of the scope starts before a dest node with the same iid
        /// and a shared channel bit has ended; ids absent from dest impose nothing.
        /// </summary>
        static float calculateOffset(Presentation presentation, Dictionary<IID, List<PresentationNode>> dest)
        {
            float offset = 0;

            if (presentation.nodes != null && dest != null)
            {
                foreach (KeyValuePair<IID, List<PresentationNode>> kv in presentation.nodes)
                {
                    List<PresentationNode> destlist;
                    if (dest.TryGetValue(kv.Key, out destlist))
                    {
                        offset = XMath.Max(offset, calculateOffset(presentation.begin, kv.Value, destlist));
                    }
                }
            }

            return offset;
        }

        /// <summary>
        /// For each conflicting pair the delay is dest end minus src time, e.g. dest at 5 with
        /// length 2 ends at 7, so src at 6 needs 1. A src starting before the dest node starts is
        /// also pushed past its end.
        /// </summary>
        static float calculateOffset(float begin, List<PresentationNode> srclist, List<PresentationNode> destlist)
        {
            float offset = 0;

            if (srclist != null && destlist != null)
            {
                foreach (PresentationNode src in srclist)
                {
                    foreach (PresentationNode dest in destlist)
                    {
                        if (src.iid == dest.iid && (src.channel & dest.channel) != 0 && src.time < dest.time + dest.length)
                        {
                            offset = XMath.Max(offset, (dest.time + dest.length) - src.time);
                        }
                    }
                }
            }

            return offset;
        }

        /// <summary>
        /// Merges each child, depth first, into this scope and then drops the children list so none
        /// is merged twice.
        /// </summary>
        public static void MergeChildren(Presentation presentation)
        {
            if (presentation.children != null)
            {
                foreach (Presentation child in presentation.children)
                {
                    XDebug.Verify(child.parent == presentation);
                    mergeToParent(child);
                }

                presentation.children = null;
            }
        }

        /// <summary>
        /// If the parent has no nodes it takes the child's dictionary as is, with no delay and no
        /// cursor change. Otherwise the child's nodes are delayed as a block by the overlap offset
        /// and appended, and the parent cursor moves up to the child's end when the child advanced
        /// its own cursor.
        /// </summary>
        static void mergeToParent(Presentation presentation)
        {
            MergeChildren(presentation);

            Presentation parent = presentation.parent;

            if (parent.nodes == null)
            {
                parent.nodes = presentation.nodes;
            }
            else
            {
                float offset = calculateOffset(presentation, parent.nodes);

                if (presentation.nodes != null)
                {
                    foreach (KeyValuePair<IID, List<PresentationNode>> kv in presentation.nodes)
                    {
                        List<PresentationNode> destlist;
                        if (!parent.nodes.TryGetValue(kv.Key, out destlist))
                        {
                            destlist = new List<PresentationNode>();
                            parent.nodes.Add(kv.Key, destlist);
                        }

                        foreach (PresentationNode node in kv.Value)
                        {
                            node.time += offset;
                            destlist.Add(node);
                        }
                    }
                }

                if (presentation.offsetTime > 0)
                {
                    float end = presentation.begin + presentation.offsetTime;
                    if (end > parent.begin + parent.offsetTime)
                    {
                        parent.offsetTime = end - parent.begin;
                    }
                }
            }

            // Nulled so the moved nodes belong only to the parent.
            presentation.nodes = null;
        }

        /// <summary>
        /// Delays the whole scope past conflicting pending or running nodes, keeping its internal
        /// spacing, then queues its nodes.
        /// </summary>
        void mergeToTrunk(Presentation presentation)
        {
            MergeChildren(presentation);

            if (presentation.nodes != null)
            {
                Dictionary<IID, List<PresentationNode>> dest = Instance.GetQueue();
                float offset = calculateOffset(presentation, dest);

                foreach (KeyValuePair<IID, List<PresentationNode>> kv in presentation.nodes)
                {
                    foreach (PresentationNode node in kv.Value)
                    {
                        node.time += offset;
                        pqueue.Add(node);
                    }
                }
            }

            presentation.nodes = null;
            current = null;
        }

        /// <summary>
        /// Builds a fresh iid-grouped view of pending and running nodes for the overlap check; the
        /// lists are new, the node objects are the queued ones.
        /// </summary>
        public Dictionary<IID, List<PresentationNode>> GetQueue()
        {
            Dictionary<IID, List<PresentationNode>> dest = new Dictionary<IID, List<PresentationNode>>(); 
           
            foreach (PresentationNode node in pqueue)
            {
                List<PresentationNode> list;
                if (!dest.TryGetValue(node.iid, out list))
                {
                    list = new List<PresentationNode>();
                    dest.Add(node.iid, list);
                }
                list.Add(node);
            }

            foreach (PresentationNode node in running)
            {
                List<PresentationNode> list;
                if (!dest.TryGetValue(node.iid, out list))
                {
                    list = new List<PresentationNode>();
                    dest.Add(node.iid, list);
                }
                list.Add(node);
            }

            return dest;
        }

        /// <summary>
        /// Absolute latest end among pending and running nodes passing the filter, or 0 if none.
        /// </summary>
        public float GetLastTime(Func<IID, PresentationChannel, bool> filter = null)
        {
            float end = 0;
            foreach (PresentationNode n in pqueue)
            {
                if (filter == null || filter(n.iid, n.channel))
                {
                    end = XMath.Max(n.time + n.length, end);
                }
            }
            foreach (PresentationNode n in running)
            {
                if (filter == null || filter(n.iid, n.channel))
                {
                    end = XMath.Max(n.time + n.length, end);
                }
            }

            return end;
        }

        /// <summary>
        /// IID.Invalid matches every id; true when any pending or running node for that id shares a
        /// channel bit.
        /// </summary>
        public bool IsBlocked(IID iid, PresentationChannel channel)
        {
            foreach (PresentationNode node in pqueue)
            {
                if (iid != IID.Invalid && iid != node.iid)
                    continue;

                if ((node.channel & channel) != 0)
                    return true;
            }

            foreach (PresentationNode node in running)
            {
                if (iid != IID.Invalid && iid != node.iid)
                    continue;

                if ((node.channel & channel) != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the start for new scopes to after everything pending or running.
        /// </summary>
        public void UpdateTimeToCurrent()
        {
            begin = XMath.Max(begin, GetLastTime());
        }

        /// <summary>
        /// Runs each due node's action in time order; an action that queues nodes already due has
        /// them handled by the same loop.
        /// </summary>
        public void Update()
        {
            while (pqueue.Count > 0 && UnityEngine.Time.time >= pqueue.Min.time)
            {
                PresentationNode node = pqueue.Pop();

                if (node.action != null)
                {
                    node.action();
                }

                // A zero-length released node is done once its action runs; any other stays in
                // running, where IsBlocked and merge offsets still see it.
                if (node.length > 0 || node.released == false)
                    running.Add(node);
            }

            // Walks backwards so RemoveAt skips nothing; unreleased nodes stay until released is
            // set true.
            for (int i = running.Count - 1; i >= 0; --i)
            {
                if (running[i].time + running[i].length <= UnityEngine.Time.time && running[i].released == true)
                {
                    running.RemoveAt(i);
                }
            }
        }
    }
}
