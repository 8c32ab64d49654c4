/*
 * Keeps the server's A/B test settings and the user's saved A/B assignments in static lists,
 * builds assignments on first launch, and turns them into game settings. Init must run before
 * GenerateABUserDataOnFirstLaunch, and LoadUserData must run before the getters, because the
 * lookups read these lists directly. Generation walks every ABTestsIDE member and picks the server
 * entry for the current platform. New users then get either a random or a server-constant value,
 * and each value is reported as a DevToDev user property.
 */
using System.Collections.Generic;
using UnityEngine;


public static class AB_Controller
{
    private static List<ABTestUserData> UserData;
    private static List<ServerABTestData> ServerData;

    public static void Init(List<ServerABTestData> _server_data)
    {
        ServerData = _server_data;
    }

    public static void LoadUserData(List<ABTestUserData> _data)
    {
        UserData = _data;
    }

    private static ServerABTestData GetServerABData(ABTestsIDE _id)
    {
        // The IDs are compared by their enum member names rather than their numeric values, so the
        // server enum and ABTestsIDE only need matching names; Find yields null when no entry
        // matches.
        return ServerData.Find(_t => _t.ID.ToString() == _id.ToString());
    }

    private static ABTestUserData GetUserABData(ABTestsIDE _id)
    {
        return UserData.Find(_t => _t.ID == _id);
    }

    public static List<ABTestUserData> GenerateABUserDataOnFirstLaunch(bool _old_user)
    {
        List<ABTestUserData> data = new List<ABTestUserData>();

        foreach(ABTestsIDE _id in System.Enum.GetValues(typeof(ABTestsIDE)))
        {
            // When the server has no entry for this test, a fresh ServerABTestPlatformData stands
            // in, and its default State decides which branch runs.
            ABTestUserData ab_data = new ABTestUserData();

            // get server info about current ab test
            ServerABTestData _server_data = GetServerABData(_id);

                // if device platform is Android - get data for Android
                // else - get data for iOS
                ServerABTestPlatformData platform_data = _server_data == null ? new ServerABTestPlatformData() : GameController.GetPlatform() == RuntimePlatform.Android ? _server_data.Platforms.Android : _server_data.Platforms.iOS;

            ab_data.ID = _id;
            if(_old_user == false)
            {
                // if old user - disable all tests for him
                // else  - get test state from server and generate value

                ab_data.State = platform_data.State;

                if(ab_data.State == ABTestsState.Enabled)
                {
                    // if test is enabled - generate random value for target platform
                    // else - use constant value from server
                    switch(_id)
                    {
                        case ABTestsIDE.RecoveringKeysDuration:
                            // The int overload excludes the upper bound, so this yields 0, 1 or 2;
                            // GetABKeyRecoveringTimeInHours turns these into 4, 3 or 2 hours.
                            ab_data.Value = Random.RandomRange(0, 3);
                        break;

                        case ABTestsIDE.NotifWindowLocation:
                            // Yields 0 or 1, cast later to AB_NotifWindowLocationValues.
                            ab_data.Value = Random.RandomRange(0, 2);
                        break;
                    }

                    //set analytics user segment for current ab test and value
                    SetAnalyticsSegment(_id, ab_data.Value);
                }
                else if(ab_data.State == ABTestsState.Constant)
                {
                    // A Constant test takes a fixed server value but is still reported as a
                    // segment.
                    ab_data.Value = platform_data.ConstantValue;

                    //set analytics user segment for current ab test and value
                    SetAnalyticsSegment(_id, ab_data.Value);
                }  
            }
            else
            {
                ab_data.State = ABTestsState.Disabled;

                ab_data.Value = 0;
            }

            Debug.Log("!!! generated ab " + _id.ToString() + " " + JsonUtility.ToJson(ab_data));

            data.Add(ab_data);
        }

        return data;
    }

    private static void SetAnalyticsSegment(ABTestsIDE _id, int _value)
    {
        Debug.Log("!! AB SetAnalyticsSegment " + _id.ToString() + " " + _value);

        switch(_id)
        {
            case ABTestsIDE.RecoveringKeysDuration:
                // The int is cast to the test's own enum before it is sent, so the property
                // carries an enum member rather than a bare number.
                DevToDev.Analytics.ActiveUser.SetUserData("AB_" + _id.ToString(), (AB_RecoveringKeysDurationValues)_value);
            break;

            case ABTestsIDE.NotifWindowLocation:
                DevToDev.Analytics.ActiveUser.SetUserData("AB_" + _id.ToString(), (AB_NotifWindowLocationValues)_value);
            break;
        }
    }

    #region getters for test values

    public static AB_NotifWindowLocationValues GetABNotifyWindowLocation()
    {
        ABTestUserData ab_data = GetUserABData(ABTestsIDE.NotifWindowLocation);

        // A disabled test falls back to After2Chapter, whatever Value holds.
        return (ab_data.State != ABTestsState.Disabled) ? (AB_NotifWindowLocationValues)ab_data.Value : AB_NotifWindowLocationValues.After2Chapter;
    }

    public static int GetABKeyRecoveringTimeInHours()
    {
        ABTestUserData ab_data = GetUserABData(ABTestsIDE.RecoveringKeysDuration);

        if(ab_data.State != ABTestsState.Disabled)
        {
            // Stored value 1 gives 4 - 1 = 3 hours.
            return 4 - ab_data.Value;
        }
        else
        {
            // The fallback for disabled tests depends on the platform: 3 hours on Android, 4
            // elsewhere.
            if(GameController.GetPlatform() == RuntimePlatform.Android)
                return 3;
            else
                return 4; 
        }                 
    }

    #endregion
}
