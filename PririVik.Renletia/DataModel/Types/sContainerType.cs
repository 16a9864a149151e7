/*
 * Describes container types as objects built from their SQL id: single capillaries, capillary
 * chips and trays, device trays, microplates and a screening type. Each carries an order number, a
 * description, a maximum child count, and the axis and spacing along which its children are laid
 * out. SingletonFactory seeds the count and spacing with the sentinel 1212121212 and lets a switch
 * over the converted ContainerTypes enum overwrite them. It throws if a sentinel survives or the
 * description is blank. GetChildCoordinates then uses the axis and spacing to place the n-th child
 * relative to a base offset.
 */
using System;
using System.Linq;
using System.ComponentModel;
using PririVik.Renletia.Exceptions;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia.DataModel.Types
{
    /// <summary>
    /// Names the class itself as the TypeConverter the component model looks up for this type.
    /// </summary>
    [TypeConverter(typeof(sContainerType))]
    public class sContainerType
        : ExtendedEnumBase<sContainerType.ContainerTypes, sContainerType>
    {
        #region Types

        /// <summary>
        /// SqlIds of ContainerTypes have the structure
        /// Assay_Chip_Coating.
        /// </summary>
        public enum ContainerTypes : int
        {
            /// <summary>
            /// Values run without gaps from 0 to 29 and every member has a case in the factory; a
            /// new member without a case makes the factory throw NotImplementedException.
            /// </summary>
            unknown = 0,
            /// <summary>
            /// Cap_ members are single capillaries; the factory gives each MaxChildCount 0, axis
            /// None and NaN spacing.
            /// </summary>
            Cap_K002 = 1,
            Cap_K003 = 2,
            Cap_K004 = 3,
            Cap_K005 = 4,
            Cap_Z002 = 5,
            Cap_Z003 = 6,
            Cap_Z004 = 7,
            Cap_Z005 = 8,
            Cap_AK002 = 9,
            Cap_AK005 = 10,
            Cap_AZ002 = 11,
            Cap_AZ005 = 12,
            Cap_PR_C002 = 13,
            Cap_PR_C006 = 14,
            Cap_PR_AC002 = 15,
            Cap_PR_AC006 = 16,

            /// <summary>
            /// Cc_ members hold capillaries in a row along X: Cc_T001 takes 16 and the other Cc_
            /// members except Cc_Prom48 take 24, all 4.5 apart.
            /// </summary>
            Cc_T001 = 17,
            Cc_AK002 = 18,
            Cc_AK005 = 19,
            Cc_AZ002 = 20,
            Cc_AZ005 = 21,
            Cc_PR_AC002 = 22,
            Cc_PR_AC006 = 23,
            
            /// <summary>
            /// Dt_1 holds one item with spacing 0 and axis None; Dt_A4 holds four items spaced 38
            /// along Y.
            /// </summary>
            Dt_1 = 24,
            Dt_A4 = 25,

            /// <summary>
            /// Holds 48 children along X at 2.25 spacing.
            /// </summary>
            Cc_Prom48 = 26,

            /// <summary>
            /// Microplates and Screening get the largest Int32 value as MaxChildCount, with axis
            /// None and NaN spacing.
            /// </summary>
            Mtp_96 = 27,
            Mtp_384 = 28,

            Screening = 29
        };

        /// <summary>
        /// Selects which coordinate the spacing is added to in GetChildCoordinates: X, Y and Z map
        /// to array indices 0, 1 and 2, and None leaves the position unchanged.
        /// </summary>
        public enum PositionOffsetAxes
            : int
        {
            None = 0,
            X = 1,
            Y = 2,
            Z = 3,
        };

        #endregion //Types

        #region Singelton-Factory

        /// <summary>
        /// Only SqlId is set before the switch, so the case taken depends on how the base class
        /// maps this id to a ContainerTypes member.
        /// </summary>
        protected override sContainerType SingletonFactory(String sqlId)
        {
            var ret = new sContainerType() { SqlId = sqlId };
            // Default values;
            ret.MaxChildCount = 1212121212;
            // Every case must overwrite both sentinel values, or the checks after the switch
            // throw. The axis is not seeded, so a case that skips it keeps the enum default None.
            ret.DistanceOfPositionOffsetsBetweenChildren = 1212121212;

            switch ((ContainerTypes)ret)
            {
                case ContainerTypes.unknown:
                {
                    // Handles both the compared name and any other id that maps to unknown. For
                    // another id such as Foo, OrderNumber becomes Foo(?) and the description names
                    // Foo.
                    if (AnnotationRole.AnnotationRoles.unknown.ToString().Equals(sqlId, StringComparison.InvariantCulture))
                    {
                        ret.OrderNumber = "????";
                        ret.FullDescription = "Unspecified container/capillary type";
                    }
                    else
                    {
                        ret.OrderNumber = sqlId + "(?)";
                        ret.FullDescription = "Unknown container/capillary type: " + sqlId;
                    }

                    // An unknown type takes the largest Int32 value as child count and has no
                    // layout axis, so GetChildCoordinates returns the base offset for its
                    // children.
                    ret.MaxChildCount = 0x7FFFFFFF;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_K002:
                {
                    ret.OrderNumber = "K002, K022";
                    ret.FullDescription = "Monolith NT.115 Capillary";

                    // Single capillaries hold no children. NaN spacing is allowed here because
                    // axis None never multiplies it, and the sentinel check after the switch skips
                    // NaN.
                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_K003:
                {
                    ret.OrderNumber = "K003, K023";
                    ret.FullDescription = "Monolith NT.115 Hydrophobic Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_K004:
                {
                    ret.OrderNumber = "K004";
                    ret.FullDescription = "Monolith NT.115 Hydrophilic Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_K005:
                {
                    ret.OrderNumber = "K005, K025";
                    ret.FullDescription = "Monolith NT.115 Premium Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_Z002:
                {
                    ret.OrderNumber = "Z002, Z022";
                    ret.FullDescription = "Monolith NT.LabelFree Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_Z003:
                {
                    ret.OrderNumber = "Z003, Z023";
                    ret.FullDescription = "Monolith NT.LabelFree Hydrophobic Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_Z004:
                {
                    ret.OrderNumber = "Z004";
                    ret.FullDescription = "Monolith NT.LabelFree Zero Background Hydrophilic Treated Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_Z005:
                {
                    ret.OrderNumber = "Z005, Z025";
                    ret.FullDescription = "Monolith NT.LabelFree Premium Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_AK002:
                {
                    // An empty OrderNumber is accepted, since the checks only test FullDescription
                    // for blanks.
                    ret.OrderNumber = "";
                    ret.FullDescription = "Monolith NT.Automated Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_AK005:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Monolith NT.Automated Premium Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_AZ002:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Monolith NT.Automated LabelFree Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_AZ005:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Monolith NT.Automated LabelFree Premium Capillary Chips";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_PR_C002:
                {
                    ret.OrderNumber = "PR-C002";
                    ret.FullDescription = "Prometheus Standard Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_PR_C006:
                {
                    ret.OrderNumber = "PR-C006";
                    ret.FullDescription = "Prometheus High Sensitivity Capillary";

                    ret.MaxChildCount = 0;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Cap_PR_AC002:
                    {
                        ret.OrderNumber = "";
                        ret.FullDescription = "Prometheus NT.Plex Standard Capillary";

                        ret.MaxChildCount = 0;

                        ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                        ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                    }
                    break;

                case ContainerTypes.Cap_PR_AC006:
                    {
                        ret.OrderNumber = "";
                        ret.FullDescription = "Prometheus NT.Plex High Sensitivity Capillary";

                        ret.MaxChildCount = 0;

                        ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                        ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                    }
                    break;

                case ContainerTypes.Cc_T001:
                {
                    ret.OrderNumber = "T001";
                    ret.FullDescription = "Monolith Premium Capillary Tray";

                    // Sixteen children 4.5 apart along X: the child at index 3 sits at x = 13.5
                    // plus the base offset.
                    ret.MaxChildCount = 16;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                }
                break;

                case ContainerTypes.Cc_AK002:
                {
                    ret.OrderNumber = "AK002";
                    ret.FullDescription = "Monolith NT.Automated Capillary Chip";

                    ret.MaxChildCount = 24;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                }
                break;

                case ContainerTypes.Cc_AK005:
                {
                    ret.OrderNumber = "AK005";
                    ret.FullDescription = "Monolith NT.Automated Premium Capillary Chip";

                    ret.MaxChildCount = 24;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                }
                break;

                case ContainerTypes.Cc_AZ002:
                {
                    ret.OrderNumber = "AZ002";
                    ret.FullDescription = "Monolith NT.Automated LabelFree Capillary Chip";

                    ret.MaxChildCount = 24;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                }
                break;

                case ContainerTypes.Cc_AZ005:
                {
                    ret.OrderNumber = "AZ005";
                    ret.FullDescription = "Monolith NT.Automated LabelFree Premium Capillary Chip";

                    ret.MaxChildCount = 24;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                }
                break;

                case ContainerTypes.Cc_PR_AC002:
                    {
                        ret.OrderNumber = "PR-AC002";
                        ret.FullDescription = "Prometheus chip with 24 standard capillaries";

                        ret.MaxChildCount = 24;

                        ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                        ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                    }
                    break;

                case ContainerTypes.Cc_PR_AC006:
                    {
                        ret.OrderNumber = "PR-AC006";
                        ret.FullDescription = "Prometheus chip with 24 high-sensitivity capillaries";

                        ret.MaxChildCount = 24;

                        ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                        ret.DistanceOfPositionOffsetsBetweenChildren = 4.5d;
                    }
                    break;

                case ContainerTypes.Dt_1:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Generic device tray which holds a single item";

                    // One item at spacing 0, so the spacing sentinel check after the switch tests
                    // a real number rather than skipping NaN.
                    ret.MaxChildCount = 1;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = 0;
                }
                break;

                case ContainerTypes.Dt_A4:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Monolith NT.Automated device-tray";

                    ret.MaxChildCount = 4;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.Y;
                    // Four children 38 apart along Y: index 2 gets y = 76 added to the base
                    // offset.
                    ret.DistanceOfPositionOffsetsBetweenChildren = 38;
                }
                break;

                case ContainerTypes.Cc_Prom48:
                    {
                        ret.OrderNumber = "";
                        ret.FullDescription = "Prometheus 48-Capillary array with 2.25mm spacing";

                        ret.MaxChildCount = 48;

                        ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.X;
                        // Along X at 2.25 spacing, the last child, index 47, lands at x = 47 ×
                        // 2.25 = 105.75 plus the base offset.
                        ret.DistanceOfPositionOffsetsBetweenChildren = 2.25;
                    }
                    break;


                case ContainerTypes.Mtp_96:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Microplate: 96 wells";

                    ret.MaxChildCount = 0x7FFFFFFF;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Mtp_384:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Microplate: 384 wells";

                    ret.MaxChildCount = 0x7FFFFFFF;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                case ContainerTypes.Screening:
                {
                    ret.OrderNumber = "";
                    ret.FullDescription = "Screening";

                    ret.MaxChildCount = 0x7FFFFFFF;

                    ret.AxisOfPositionOffsetsBetweenChildren = PositionOffsetAxes.None;
                    ret.DistanceOfPositionOffsetsBetweenChildren = Double.NaN;
                }
                break;

                default:
                {
                    // Reached by an enum member without a case; logged as critical with event id
                    // 10000 and then thrown.
                    var tgt = String.Format(
                        "Missing metadata for container-type '{0}'! " +
                        "The programmer forgot to handle this type in sContainerType.SingletonFactory()", sqlId);
                    TheTraceSource.TraceEvent(
                        System.Diagnostics.TraceEventType.Critical,
                        10000,
                        tgt
                        );
                    throw new NotImplementedException(tgt);
                }
            }

            // Sanity checks
            if ((ret.MaxChildCount == 1212121212) ||
                (String.IsNullOrWhiteSpace(ret.FullDescription)))
            {
                // Rejects a case that left MaxChildCount at the sentinel or set a blank
                // description.
                TheTraceSource.TraceEvent(
                    System.Diagnostics.TraceEventType.Warning,
                    0,
                    "sContainerType sanity check failed.");

                throw new NotImplementedException("sContainerType sanity check failed.");
            }

            // Tested only for non-NaN spacing. Convert.ToUInt32 rounds to the nearest integer with
            // halves going to the even one, so 4.5 becomes 4 and 2.25 becomes 2, neither matching
            // the sentinel. A negative spacing would make Convert.ToUInt32 throw
            // OverflowException.
            if ((Double.IsNaN(ret.DistanceOfPositionOffsetsBetweenChildren) == false) &&
                (Convert.ToUInt32(ret.DistanceOfPositionOffsetsBetweenChildren) == 1212121212))
            {
                TheTraceSource.TraceEvent(
                    System.Diagnostics.TraceEventType.Warning,
                    0,
                    "sContainerType sanity check failed.");

                throw new NotImplementedException("sContainerType sanity check failed.");
            }

            return ret;
        }

        #endregion // Singelton-Factory

        #region Properties

        /// <summary>
        /// Empty for several types; ???? or the id followed by (?) for unknown ones.
        /// </summary>
        public String OrderNumber { get; private set; }
        public String FullDescription { get; private set; }

        /// <summary>
        /// Zero for single capillaries; the factory checks guarantee it never keeps the sentinel.
        /// </summary>
        public UInt32 MaxChildCount { get; private set; }
        /// <summary>
        /// NaN wherever the axis is None, except Dt_1, which uses 0.
        /// </summary>
        public Double DistanceOfPositionOffsetsBetweenChildren { get; private set; }
        /// <summary>
        /// Picks which of the three coordinates GetChildCoordinates shifts; defaults to None when
        /// not set.
        /// </summary>
        public PositionOffsetAxes AxisOfPositionOffsetsBetweenChildren { get; private set; }
        /// <summary>
        /// Returns the x, y, z position of a child by adding spacing times index to one axis of the
        /// base offset; index 0 gives the base offset itself. The offset is copied with ToArray, so
        /// the caller's array is not changed. It needs at least as many elements as the index of
        /// the axis used, or the addition raises IndexOutOfRangeException.
        /// </summary>
        public Double[] GetChildCoordinates(int idxPositionOfChild, Double[] initialOffset = null)
        {
            // The 'real' coordinates of a child item are the direct offset of it's parent
            // plus the distance to the previous brother-item.
            // 
            // In case the parent has itself an offset to it's parent, this is NOT considered
            // HERE.

            // if the caller passes an initial offset use this as base. Otherwise we start
            // at 0/0/0.
            var ret = initialOffset == null ? new Double[3] : initialOffset.ToArray();

            // For Cc_AK002 with initialOffset {1, 2, 0} and index 3, ret[0] becomes 1 + 4.5 × 3 =
            // 14.5, giving {14.5, 2, 0}.
            switch (AxisOfPositionOffsetsBetweenChildren)
            {
                case PositionOffsetAxes.X:
                    ret[0] += DistanceOfPositionOffsetsBetweenChildren * idxPositionOfChild;
                    break;

                case PositionOffsetAxes.Y:
                    ret[1] += DistanceOfPositionOffsetsBetweenChildren * idxPositionOfChild;
                    break;

                case PositionOffsetAxes.Z:
                    ret[2] += DistanceOfPositionOffsetsBetweenChildren * idxPositionOfChild;
                    break;

                // With None the NaN spacing of capillaries and microplates is never multiplied, so
                // the result stays as finite as the base offset.
                case PositionOffsetAxes.None:
                    break;

                // Reached only when the axis holds a value outside the four enum members.
                default:
                    throw new RenletiaException("Cannot compute coordinates for a child of container-type " + SqlId);
            }

            return ret;
        }

        #endregion

        #region Cast operators

        /// <summary>
        /// Delegates to the base class conversion and narrows the result to sContainerType.
        /// </summary>
        public static implicit operator sContainerType(ContainerTypes enumVal)
        {
            return (sContainerType)(ExtendedEnumBase<ContainerTypes, sContainerType>)enumVal;
        }

        /// <summary>
        /// Converts back to the enum; the factory's switch uses it right after setting SqlId.
        /// </summary>
        public static implicit operator ContainerTypes(sContainerType singletonObject)
        {
            return (ContainerTypes)(ExtendedEnumBase<ContainerTypes, sContainerType>)singletonObject;
        }

        #endregion // Cast operators
    }
}
