/*
 * Tracks whether selection is armed and whether the picker is open. The two are never true
 * together, and changing world or disabling closes both.
 */
namespace Wayfarer.Core
{
    public sealed class SelectionState
    {
        public bool Armed{get;private set;}
        public bool PickerOpen{get;private set;}
        public bool Advanced{get;private set;}
        public long WorldId{get;private set;}
        public void ChangeWorld(long world){if(WorldId!=world){Close();WorldId=world;}}
        /// <summary>
        /// Toggles Armed, so a second call disarms.
        /// </summary>
        public void Arm(){Armed=!Armed;PickerOpen=false;}
        public void Close(){Armed=false;PickerOpen=false;}
        public void SetAdvanced(bool enabled){Advanced=enabled;if(!enabled)PickerOpen=false;}
        public void SetEnabled(bool enabled){if(!enabled)Close();}
        public void OpenPicker(){if(Advanced){PickerOpen=true;Armed=false;}}
    }
}
