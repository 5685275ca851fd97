/*
 * Defines a cover device on top of SOLNOTECTriStateDevice. It adds a category, an entry error
 * value, flags for hold-open, jog, speed and favorites, a list of speeds, RPM values, and empty
 * virtual commands for each feature. The setters store values without checks, and the commands do
 * nothing until a subclass overrides them.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        #region • Base <-

        private SOLNOTECCoverCat _category;
        private SOLNOTECEntryError _entryError;

        private bool _hasHoldOpen;
        private bool _hasJog;
        private bool _hasSpeed;

        /// <summary>
        /// Starts as an empty list, not null, and the setter replaces the whole list. rpm and
        /// defaultRpm both start at 0.
        /// </summary>
        private List<long> _speeds = new List<long>();

        private long _RPM;
        private long _defaultRPM;

        private bool _hasFavorite;
        private bool _hasSaveFavorite;

        #endregion

        public SOLNOTECCoverDevice()
            : base()
        {
        }

        #region • Public properties <-

        public SOLNOTECCoverCat Category
        {
            get { return _category; }
            set { _category = value; }
        }

        public SOLNOTECEntryError entryError
        {
            get { return _entryError; }
            set { _entryError = value; }
        }

        public bool hasHoldOpen
        {
            get { return _hasHoldOpen; }
            set { _hasHoldOpen = value; }
        }

        public bool hasJog
        {
            get { return _hasJog; }
            set { _hasJog = value; }
        }

        public bool hasSpeed
        {
            get { return _hasSpeed; }
            set { _hasSpeed = value; }
        }

        public List<long> speeds
        {
            get { return _speeds; }
            set { _speeds = value; }
        }

        public long rpm
        {
            get { return _RPM; }
            set { _RPM = value; }
        }

        public long defaultRpm
        {
            get { return _defaultRPM; }
            set { _defaultRPM = value; }
        }

        public bool hasFavorite
        {
            get { return _hasFavorite; }
            set { _hasFavorite = value; }
        }

        public bool hasSaveFavorite
        {
            get { return _hasSaveFavorite; }
            set { _hasSaveFavorite = value; }
        }

        #endregion

        /// <summary>
        /// Each command is an empty hook, and none of them checks its has… flag, so a subclass
        /// overrides the ones the cover supports.
        /// </summary>
        public virtual void setHoldOpen()
        {
        }

        public virtual void setJogOpen()
        {
        }

        public virtual void setJogClose()
        {
        }

        public virtual void setRpm(long rpm)
        {
        }

        public virtual void setFavorite()
        {
        }

        public virtual void saveFavorite()
        {
        }
    }
}
