/*
 * Declares small enums shared by device classes: sensor kinds, cover movement, power state, camera
 * moves, plus two holding only none.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSensorKind { none, contactClosure, occupancy, water }
    public enum SOLNOTECMoveState { stopped, opening, closing }
    public enum SOLNOTECPowerState { off, on }
    public enum SOLNOTECCameraMove { stop, up, down, left, right, zoomIn, zoomOut }
    public enum SOLNOTECCoverCat { none }
    public enum SOLNOTECEntryError { none }
}
