/*
 * Plain data classes that describe a game state for a Twitch overlay. They cover a versioned
 * wrapper carrying data as a string, a state holding the scene, positioned entities with their
 * contained entities, and deck entries with counts. Each class has public fields set by its
 * constructors, beside a private parameterless constructor.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    class TwitchOverlayGameStateWrapper
    {
        public int version;
        public string data;

        private TwitchOverlayGameStateWrapper() { }
        public TwitchOverlayGameStateWrapper(int version, string data)
        {
            this.version = version;
            this.data = data;
        }
    }

    class TwitchOverlayGameState
    {
        public TwitchOverlayGameStateScene scene;
        public List<TwitchOverlayEntity> entities;
        public TwitchOverlayDeck deck;

        private TwitchOverlayGameState() { }
        /// <summary>
        /// Only the scene is set; entities and deck stay null until assigned.
        /// </summary>
        public TwitchOverlayGameState(TwitchOverlayGameStateScene scene)
        {
            this.scene = scene;
        }
    }

    class TwitchOverlayContainedEntity
    {
        public IID iid;
        public GUID guid;

        private TwitchOverlayContainedEntity() {}
        public TwitchOverlayContainedEntity(IID iid, GUID guid)
        {
            this.iid = iid;
            this.guid = guid;
        }
    }

    class TwitchOverlayEntity
    {
        public TwitchOverlayHotspotType type;
        public IID iid;
        public GUID guid;
        public float x;
        public float y;
        public float width;
        public float height;
        /// <summary>
        /// Neither constructor fills this list, so it stays null unless assigned.
        /// </summary>
        public List<TwitchOverlayContainedEntity> subentities;

        private TwitchOverlayEntity() { }
        public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, float x, float y, float width, float height )
        {
            this.type = type;
            this.iid = iid;
            this.guid = guid;
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
        /// <summary>
        /// Takes x and y from the vectors and drops their z components.
        /// </summary>
        public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, UnityEngine.Vector3 pos, UnityEngine.Vector3 size) : this(type, iid, guid, pos.x, pos.y, size.x, size.y){}
    }

    class TwitchOverlayDeckEntry
    {
        public GUID guid;
        [OmitIfDefault]
        public int count = 1;

        private TwitchOverlayDeckEntry() {}
        public TwitchOverlayDeckEntry(GUID guid)
        {
            this.guid = guid;
        }
        public TwitchOverlayDeckEntry(GUID guid, int count) : this(guid)
        {
            this.count = count;
        }
    }
}
