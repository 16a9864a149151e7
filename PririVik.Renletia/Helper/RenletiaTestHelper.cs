/*
 * Builds test instances of RenletiaBase subtypes with fixed property values, and compares two
 * instances property by property. CreateObject picks a branch by runtime type through an ordered
 * chain of type checks, sets that branch's values, and calls itself to build referenced objects
 * such as containers, devices, optics and parent series. Each handled branch ends in
 * VerifyThereAreNoDerivedClasses, which throws if the type has a concrete subtype the factory does
 * not handle. RenletiaInstancesAreEqual walks the property mappings from RenletiaBase.DataStorage
 * and compares references by SqlId, blobs by bytes and other values with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper;
using Types = PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper
{
    static public class RenletiaTestHelper
    {
        /// <summary>
        /// Computed once when the class is first used; ToList materialises the reflection result so
        /// every call to OneObjectOfEachType reuses the same type list.
        /// </summary>
        static readonly List<Type> _concreteRenletiaTypes = Reflection.GetAllNonAbstractSubTypes(typeof (RenletiaBase)).ToList();

        /// <summary>
        /// Generates one object of each of the concrete RENLETIA-derived types (sorted by descendant-depth).
        /// </summary>
        /// <returns>one object of each of the concrete RENLETIA-derived types</returns>
        static public IEnumerable<RenletiaBase> OneObjectOfEachType()
        {
            // Select is lazy, so each enumeration builds a fresh set of objects. Null results,
            // from types that match no branch in CreateObject, are dropped. Exceptions thrown by
            // CreateObject are not caught and surface while the sequence is enumerated.
            return _concreteRenletiaTypes.Select(CreateObject).Where(o => o != null);
        }


        /// <summary>
        /// Tries to create an instance of a class (given by its Type) with certain properties set to test-values.
        /// </summary>
        /// <typeparam name="T">has to be a concrete RenletiaBase derivative</typeparam>
        /// <returns>the new instance; null if it failed to create an instance</returns>
        static public T CreateObject<T>() where T : RenletiaBase, new()
        {
            // The new() constraint is not used to construct anything here: all work goes through
            // the Type overload, and the as-cast gives null only if the returned object is not a
            // T.
            return CreateObject(typeof (T)) as T;
        }


        /// <summary>
        /// Tries to create an instance of a class (given by its Type) with certain properties set to test-values.
        /// </summary>
        /// <param name="renletiaType">the type of the RenletiaBase-derived object</param>
        /// <returns>the new instance; null if it failed to create an instance</returns>
        static public RenletiaBase CreateObject(Type renletiaType)
        {
            // Rejected first, before any constructor lookup.
            if (renletiaType.IsAbstract)
                throw new ArgumentException("Can't be abstract!", "renletiaType");

            RenletiaBase newRenletiaBaseInstance;
            // Three types are built with their required constructor arguments. Every other type
            // must expose only parameterless public constructors; if any public constructor takes
            // parameters, even alongside a parameterless one, a NotImplementedException is thrown
            // instead of guessing arguments.
            if (renletiaType == typeof (tOperator))
                newRenletiaBaseInstance = new tOperator("Test Full Name");
            else if (renletiaType == typeof (tDevice))
                newRenletiaBaseInstance = new tDevice("AA00AA00AA00");
            else if (renletiaType == typeof(tOptics))
                newRenletiaBaseInstance = new tOptics(Types.sOpticsType.OpticsTypes.nano_br_v1, "TestSerialNumber");

            // if there are no constructors that take special parameters, we can safely create a new instance of RenletiaBase
            else if (renletiaType.GetConstructors().Any(constructor => constructor.GetParameters().Any()))
                throw new NotImplementedException(string.Format("Warning: There seems to be a special constructor for class '{0}'", renletiaType.Name));
            else 
                newRenletiaBaseInstance = Activator.CreateInstance(renletiaType) as RenletiaBase;

            // The "as RenletiaBase" cast gives null for a type that does not derive from RenletiaBase.
            // That case is reported as a bad argument rather than returned as null.
            if (newRenletiaBaseInstance == null)
                throw new ArgumentException("Must be derived from RenletiaBase!", "renletiaType");

            // set some common properties
            newRenletiaBaseInstance.Caption = "TestCaption";
            // Caption and Tag are set on every instance before the type-specific branches run.
            newRenletiaBaseInstance.Tag  = "TestTag";

            #region tOperator

            // The branches are tested in order and each one returns, so the first matching check
            // wins. Because is also matches subclasses, each return goes through
            // VerifyThereAreNoDerivedClasses so an unhandled subclass is not silently built with
            // its base class's values.
            if (newRenletiaBaseInstance is tOperator)
            {
                (newRenletiaBaseInstance as tOperator).LoginName = "TestLoginName";
                (newRenletiaBaseInstance as tOperator).HashedPassword = "TestHashedPassword";
                // The reference is cast so that the generic T is exactly tOperator, the type whose
                // subclasses get checked.
                return VerifyThereAreNoDerivedClasses(newRenletiaBaseInstance as tOperator);
            }

            #endregion

            #region tDevice

            if (newRenletiaBaseInstance is tDevice)
            {
                (newRenletiaBaseInstance as tDevice).SerialNumber = "TestSerialNumber";
                (newRenletiaBaseInstance as tDevice).DeviceType = Types.sDeviceType.DeviceTypes.NTAutomated;
                return VerifyThereAreNoDerivedClasses(newRenletiaBaseInstance as tDevice);
            }

            #endregion
            
            #region tOptics

            if (newRenletiaBaseInstance is tOptics)
            {
                (newRenletiaBaseInstance as tOptics).InterFocusOffsetX = 111.111;
                (newRenletiaBaseInstance as tOptics).InterFocusOffsetY = 222.222;
                (newRenletiaBaseInstance as tOptics).InterFocusOffsetZ = 333.333;
                return VerifyThereAreNoDerivedClasses(newRenletiaBaseInstance as tOptics);
            }

            #endregion

            #region iStorageData

            if (newRenletiaBaseInstance is iDataStorageMetadata)
            {
                (newRenletiaBaseInstance as iDataStorageMetadata).Key = @"TestKey";
                (newRenletiaBaseInstance as iDataStorageMetadata).Value = @"TestValue";
                return VerifyThereAreNoDerivedClasses(newRenletiaBaseInstance as iDataStorageMetadata);
            }

            #endregion

            #region Annotation

            if (newRenletiaBaseInstance is Annotation)
            {
                (newRenletiaBaseInstance as Annotation).AnnotationType = Types.AnnotationType.AnnotationTypes.mM;
                (newRenletiaBaseInstance as Annotation).AnnotationRole = Types.AnnotationRole.AnnotationRoles.target;
                (newRenletiaBaseInstance as Annotation).TextValue = "mM";
                (newRenletiaBaseInstance as Annotation).NumericValue = 42.42;
                return VerifyThereAreNoDerivedClasses(newRenletiaBaseInstance as Annotation);
            }

            #endregion

            #region tContainer

            // Base container values are set first; a tCapillary then overrides ContainerType and
            // gets a parent container.
            if (newRenletiaBaseInstance is tContainer)
            {
                var newRenletiaContainer = newRenletiaBaseInstance as tContainer;
                newRenletiaContainer.ContainerType = Types.sContainerType.ContainerTypes.Cc_AK002;
                newRenletiaContainer.IndexOnParentContainer = 0;

                if (newRenletiaContainer is tCapillary)
                {
                    (newRenletiaContainer as tCapillary).ContainerType = Types.sContainerType.ContainerTypes.Cap_AK002;
                    (newRenletiaContainer as tCapillary).ParentContainer = CreateObject<tContainer>();
                    return VerifyThereAreNoDerivedClasses(newRenletiaContainer as tCapillary);
                }

                // tCapillary is excluded because it is handled above. For a plain tContainer,
                // except ends up as {tCapillary, tContainer}, so any other concrete subtype of
                // tContainer causes a throw.
                return VerifyThereAreNoDerivedClasses(newRenletiaContainer, except: new List<Type> { typeof(tCapillary) });
            }

            #endregion

            #region Action

            // Every action gets a container, device, state, timing and index; the branches below
            // add subtype-specific values.
            if (newRenletiaBaseInstance is aBase)
            {
                var newAction = newRenletiaBaseInstance as aBase;
                newAction.Container = CreateObject<tContainer>();
                
                newAction.State = aBase.States.Completed;
                // Both timestamps come from one UtcNow read, so UtcStarted is always exactly one
                // second before UtcFinished.
                newAction.UtcFinished = DateTime.UtcNow;
                newAction.UtcStarted = newAction.UtcFinished - TimeSpan.FromSeconds(1);

                newAction.Device = CreateObject<tDevice>();

                newAction.ActionLogicImplementationId = "TestActionLogicImplementationId";
                newAction.IndexOnParentAction = 0;
                
                if (newAction is aSeries) // basic aSeries: root aSeries
                {
                    return VerifyThereAreNoDerivedClasses(newAction as aSeries);
                }
                
                newAction.ParentAction = CreateObject<aSeries>();
                newAction.IndexOnParentAction = 42;

                if (newAction is aForEach) // aForEach: *must* contain an aSeries and *at least* two children
                {
                    var newaForEach = newAction as aForEach;
                    newaForEach.LoopedAction = CreateObject<aSeries>();

                    // Each child is built recursively with its own container, device, optics and
                    // parent series. The loop below then replaces that parent with LoopedAction.
                    var childrenList = new aBase[] {
                                                       CreateObject<mCapScan>(),
                                                       CreateObject<mCapScan>(),
                                                       CreateObject<mCapScan>(),
                                                       CreateObject<mMst>()
                                                   }.ToList();
                    
                    // Children are linked only through ParentAction and get indexes 0 to 3 in list
                    // order. The list itself is local and is not assigned to the aForEach.
                    for ( int i = 0; i < childrenList.Count; i++ )
                    {
                        childrenList[i].ParentAction = newaForEach.LoopedAction;
                        childrenList[i].IndexOnParentAction = i;
                    }

                    newaForEach.Iterations = 42;

                    return VerifyThereAreNoDerivedClasses(newaForEach);
                }
                if (newAction is aMove)
                {
                    (newAction as aMove).MoveType = aMove.MoveTypes.Absolute;
                    (newAction as aMove).X = 1.1;
                    (newAction as aMove).Y = 2.2;
                    (newAction as aMove).Z = 3.3;
                    (newAction as aMove).SpeedX = 4.4;
                    (newAction as aMove).SpeedY = 5.5;
                    (newAction as aMove).SpeedZ = 6.6;
                    return VerifyThereAreNoDerivedClasses(newAction as aMove);
                }
                if (newAction is aDelay)
                {
                    (newAction as aDelay).DelayType = aDelay.DelayTypes.EndToStart;
                    (newAction as aDelay).Seconds = 42.42;
                    return VerifyThereAreNoDerivedClasses(newAction as aDelay);
                }
                if (newAction is aThermostat)
                {
                    (newAction as aThermostat).Tsp = 42.42;
                    (newAction as aThermostat).RampSlope = 53.53;
                    (newAction as aThermostat).Timeout = 64;
                    var newTrace = newAction as aThermostat;
                    (newAction as aThermostat).TemperatureTrace = new ListOfTfSingles(Enumerable.Range(0, 100).Select(i => new TfPoint<float, float>(i, i)));
                    return VerifyThereAreNoDerivedClasses(newTrace);
                }
                if (newAction is aHandling)
                {
                    (newAction as aHandling).Operation = aHandling.Operations.SafeState;
                    return VerifyThereAreNoDerivedClasses(newAction as aHandling);
                }
                if (newAction is aDiscoveryScan)
                {
                    (newAction as aDiscoveryScan).ExcitationPower = 53.53;
                    (newAction as aDiscoveryScan).AcquisitionMode = Types.sAcquisitionMode.AcquisitionModes.cR;
                    (newAction as aDiscoveryScan).OptimizeExcitationPower = true;
                    (newAction as aDiscoveryScan).BrightnessMaxLimit = 2000.0;
                    (newAction as aDiscoveryScan).BrightnessMinLimit = 100.0;
                    (newAction as aDiscoveryScan).BrightnessAverageGoal = 1000.0;
                    return VerifyThereAreNoDerivedClasses(newAction as aDiscoveryScan);
                }
                // Values shared by all measurements are set once here; each concrete measurement
                // branch below then adds its own values and trace.
                if (newAction is mBase)
                {
                    var newMeasurement = newAction as mBase;
                    newMeasurement.ExcitationPower = 42.42;
                    newMeasurement.AcquisitionMode = Types.sAcquisitionMode.AcquisitionModes.cR;
                    // Optics are built recursively through the tOptics branch, which creates no
                    // further nested objects.
                    newMeasurement.Optics = CreateObject<tOptics>();
                    newMeasurement.OffCenterOffsetX = 11.11;
                    newMeasurement.OffCenterOffsetY = 22.22;
                    newMeasurement.OffCenterOffsetZ = 33.33;
                    newMeasurement.Tm = 23.23;
                    newMeasurement.Tsp = 44.44;

                    if (newMeasurement is mCapScan)
                    {
                        (newMeasurement as mCapScan).AlongAxis = mCapScan.AlongAxisDirections.Z;
                        (newMeasurement as mCapScan).ReverseDirection = true;
                        (newMeasurement as mCapScan).UpdateCapillaryCenterPosition = true;
                        (newMeasurement as mCapScan).ScanSpeed = 12.34;
                        var newTrace = newMeasurement as mCapScan;
                        (newMeasurement as mCapScan).CapScanTrace = new ListOfXyzfSingles(Enumerable.Range(0, 1000).Select(i => new XyzfPoint<float, float, float, float>(i, i, i, i)));
                        newTrace.CenterPosition = 55.55;
                        return VerifyThereAreNoDerivedClasses(newTrace);
                    }
                    if (newMeasurement is mMst)
                    {
                        (newMeasurement as mMst).NominalDurationOfPhase1 = 5.0;
                        (newMeasurement as mMst).NominalDurationOfPhase2 = 30.0;
                        (newMeasurement as mMst).NominalDurationOfPhase3 = 3.0;
                        (newMeasurement as mMst).MstPower = 22.22;
                        (newMeasurement as mMst).PositionX = 11.11;
                        (newMeasurement as mMst).PositionY = 22.22;
                        (newMeasurement as mMst).PositionZ = 33.33;
                        var newTrace = newMeasurement as mMst;
                        (newMeasurement as mMst).MstTrace = new ListOfTfSingles(Enumerable.Range(0, 5000).Select(i => new TfPoint<float, float>(i, i)));
                        newTrace.TrueDurationOfPhase2 = 29.29;
                        return VerifyThereAreNoDerivedClasses(newTrace);
                    }
                    if (newMeasurement is mMeltingCurve)
                    {
                        (newMeasurement as mMeltingCurve).StartTemperature = 22.22;
                        (newMeasurement as mMeltingCurve).EndTemperature = 99.99;
                        (newMeasurement as mMeltingCurve).Duration = 666.66;
                        var newTrace = newMeasurement as mMeltingCurve;
                        (newMeasurement as mMeltingCurve).Trace = new ListOfTimeTemperatureFluorescencePoints(Enumerable.Range(0, 1000).Select(i => new TimeTemperatureFluorescencePoint(i, i, i)));
                        return VerifyThereAreNoDerivedClasses(newTrace);
                    }

                    // An mBase subtype that matches none of the three measurement branches throws
                    // instead of falling through to null.
                    throw new ArgumentOutOfRangeException(string.Format("Don't know how to create an instance of class {0}", renletiaType.Name), "renletiaType");
                }

            }

            #endregion

            // Reached by types that match no branch, including aBase subtypes that match none of
            // the action checks and are not mBase. OneObjectOfEachType filters these nulls out.
            return null;
        }


        /// <summary>
        /// Due to a limitation of the ORMapper-class-library used, is it necessary to make sure that e.g. tContainer does not have any derived classes.
        /// </summary>
        /// <param name="renletiaObject">object of RenletiaBase-type with known subtype concepts the RENLETIA-test-factory still has to account for</param>
        static private T VerifyThereAreNoDerivedClasses<T>(T renletiaObject, List<Type> except = null) where T : RenletiaBase, new()
        {
            // This uses the compile-time T, not the runtime type of renletiaObject. Callers therefore
            // pass an already-cast reference of the exact type.
            var renletiaType = typeof (T);
            // The list passed by the caller is modified in place, because T is added to it.
            if (except == null)
                except = new List<Type>();
            except.Add(renletiaType);

            // Except compares Type objects by default equality. For example, for aMove with no
            // concrete subclasses the result is empty and the object is returned unchanged.
            var notGeneratingSubtypes = Reflection.GetAllNonAbstractSubTypes(renletiaType).Except(except).ToList();

            if (notGeneratingSubtypes.Any())
                throw new NotImplementedException(string.Format("The RENLETIA test-object factory is not generating instances for any of the subclasses of '{0}': {1}", renletiaType.Name, string.Join(" ; ", notGeneratingSubtypes)));

            return renletiaObject;
        }


        /// <summary>
        /// test-helper function that helps to check whether two RENLETIA objects are identical with respect to all serializable properties
        /// </summary>
        static public void RenletiaInstancesAreEqual(RenletiaBase renletiaObj1, RenletiaBase renletiaObj2)
        {
            // Properties are read from renletiaObj1's type and applied to both objects, so both must
            // have the same runtime type.
            if (renletiaObj1.GetType() != renletiaObj2.GetType())
                throw new Exception("Expected two instances of equal type!");
            // Both objects must share MinorVersion; a difference throws before any property is
            // compared.
            if (renletiaObj1.MinorVersion != renletiaObj2.MinorVersion)
                throw new Exception("This implementation is currently hardcoded for objects featuring the same minor-version!");

            var type = renletiaObj1.GetType();

            // Each entry pairs a PropertyInfo, taken from the first object's type, with its
            // storage mapping. The mapping's DataType decides which comparison below applies.
            foreach (var foo in RenletiaBase.DataStorage.GetPropertyInfosAndMappings(type))
            {
                RenletiaPropertyMapping thisPropertyMapping = foo.Value;
                PropertyInfo thisPropertyInfo = foo.Key;

                // Audit columns are skipped by their mapped column name, not by property name.
                if (new[]{ "CreatedOn", "UpdatedOn", "UpdatedBy" }.Contains(thisPropertyMapping.ColumnName))
                    continue;
                
                if (thisPropertyMapping.DataType == RenletiaDataTypes.ListOfReferences)
                {
                    // Both lists must be present; a null on either side throws rather than
                    // counting as equal.
                    var instance1 = thisPropertyInfo.GetValue(renletiaObj1) as ListOfReferences<Annotation>;
                    var instance2 = thisPropertyInfo.GetValue(renletiaObj2) as ListOfReferences<Annotation>;
                    if (instance1 == null || instance2 == null)
                        throw new RenletiaTestEqualityException(string.Format("ListOfReferences property {0}.{1} should not be null!", type, thisPropertyInfo.Name));

                    // Lists are equal only if they hold the same SqlIds in the same order: ids
                    // [3,5] against [5,3] throw. The referenced objects themselves are not
                    // compared.
                    if (! instance1.Select(reference => reference.SqlId).SequenceEqual(instance2.Select(reference => reference.SqlId)))
                        throw new RenletiaTestEqualityException(string.Format("ListOfReferences property {0}.{1} have different sequence!", type, thisPropertyInfo.Name));
                }
                else if (thisPropertyMapping.DataType == RenletiaDataTypes.Reference)
                {
                    var instance1 = thisPropertyInfo.GetValue(renletiaObj1) as RenletiaBase;
                    var instance2 = thisPropertyInfo.GetValue(renletiaObj2) as RenletiaBase;

                    // Two null references pass only when the mapping allows null. One null against
                    // one non-null always throws.
                    if (instance1 == null && instance2 == null)
                    {
                        if (! thisPropertyMapping.IsNullable)
                            throw new RenletiaTestEqualityException(string.Format("Reference property {0}.{1} is not allowed to be null!", type, thisPropertyInfo.Name));
                    }
                    else if (instance1 == null || instance2 == null)
                        throw new RenletiaTestEqualityException(string.Format("Reference property {0}.{1} of one of the objects is null, but not the other!", type, thisPropertyInfo.Name));
                    else if (instance1.SqlId != instance2.SqlId)
                        throw new RenletiaTestEqualityException(string.Format("Reference property {0}.{1} has mismatching values: {2}!={3}", type, thisPropertyInfo.Name, instance1.SqlId, instance2.SqlId));
                }
                else if (thisPropertyMapping.DataType == RenletiaDataTypes.Blob)
                {
                    var instance1 = thisPropertyInfo.GetValue(renletiaObj1) as IBlobable;
                    var instance2 = thisPropertyInfo.GetValue(renletiaObj2) as IBlobable;

                    if (instance1 == null && instance2 == null)
                    {
                        if (!thisPropertyMapping.IsNullable)
                            throw new RenletiaTestEqualityException(string.Format("Blob property {0}.{1} is not allowed to be null!", type, thisPropertyInfo.Name));
                    }
                    else
                    {
                        if (instance1 == null || instance2 == null)
                            throw new RenletiaTestEqualityException(string.Format("Blob property {0}.{1} of one of the objects is null, but not the other!", type, thisPropertyInfo.Name));

                        // Each value is serialised with ToBlob and the two byte arrays are
                        // compared element by element. A null blob on either side throws.
                        var blob1 = instance1.ToBlob();
                        var blob2 = instance2.ToBlob();
                        if (blob1 == null || blob2 == null)
                            throw new RenletiaTestEqualityException(string.Format("Failed to convert value of property {0}.{1} into a blob (byte array)!", type, thisPropertyInfo.Name));
                        if (!blob1.SequenceEqual(blob2))
                            throw new RenletiaTestEqualityException(string.Format("ListOfReferences property {0}.{1} have different sequence!", type, thisPropertyInfo.Name));
                    }
                }
                else
                {
                    object instance1 = thisPropertyInfo.GetValue(renletiaObj1);
                    object instance2 = thisPropertyInfo.GetValue(renletiaObj2);

                    // The static object.Equals treats two nulls as equal and otherwise calls
                    // instance1.Equals(instance2), so boxed numbers and strings compare by value.
                    if (!Equals(instance1, instance2))
                        throw new RenletiaTestEqualityException(string.Format("{0} property {1}.{2} has mismatching values: {3}!={4}", thisPropertyInfo.PropertyType.Name, type, thisPropertyInfo.Name, instance1, instance2));
                }
            }
        }

    }


    /// <summary>
    /// Exception thrown by the test helper function RenletiaInstancesAreEqual
    /// </summary>
    public class RenletiaTestEqualityException : Exception
    {
        /// <summary>
        /// creates a new instance of the RenletiaTestEqualityException, with the given message string
        /// </summary>
        /// <param name="message">message string displayed to the user</param>
        public RenletiaTestEqualityException(string message) : base(message)
        {
        }
    }
}
