/*
 * Drives a non-human racer from a Lua script run through MoonSharp. A constructor reads the script
 * text and builds a sandboxed Script. It then exposes driver, vehicle and race queries and actions
 * as Lua globals and runs the script so it can define its handlers. Race code then calls Compute
 * and the On* methods, which each invoke the matching Lua global. Interpreter errors raised there
 * are logged and reported through onLoggedLine instead of being thrown. Every instance writes to
 * one static logger, which is created on first use.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DalnoVo.Logging;
using UnityEngine;
using MoonSharp.Interpreter;
using Logger = DalnoVo.Logging.Logger;

public class ZombieBehaviour
{
    /// <summary>
    /// Receives each value the script passes to LOG and each error message, after the logger has
    /// written it.
    /// </summary>
    public event Action<string> onLoggedLine;

    /// <summary>
    /// Shared by all instances and only created by InitializeLogger, so nothing is allocated until
    /// something is first logged.
    /// </summary>
    private static Logger logger;

    private Driver driver;
    private Vehicle vehicle;
    /// <summary>
    /// Set only in LoadScript, so any instance whose constructor returned has a loaded script.
    /// </summary>
    private Script script;

    public ZombieBehaviour(Driver driver, Vehicle vehicle)
    {
        this.driver = driver;
        this.vehicle = vehicle;

        IEnumerable<string> scriptFiles = Disk.GetAIScripts();

        // An empty script list fails here, before Disk.LoadAIScript is ever called.
        if (scriptFiles.Count() < 1)
        {
            throw new MissingScriptException("No scripts to load. You need at least 1 AI script to spawn a Zombie player.");
        }

        // Only the first listed file is tried; if it fails to load, construction throws rather
        // than moving on to the next file.
        bool loaded = Disk.LoadAIScript(scriptFiles.First(), out string lua);

        if (loaded)
        {
            LoadScript(lua);
        }
        else
        {
            throw new ScriptErrorException("Could not load the AI script: " + scriptFiles.First());
        }
    }

    public ZombieBehaviour(Driver driver, Vehicle vehicle, string aiName)
    {
        this.driver = driver;
        this.vehicle = vehicle;

        // The file name is the AI name upper-cased plus ".LUA", so "racer" looks for "RACER.LUA".
        bool loaded = Disk.LoadAIScript(aiName.ToUpper() + ".LUA", out string lua);

        if (loaded)
        {
            LoadScript(lua);
        }
        else
        {
            throw new MissingScriptException("Could not find the AI script: " + aiName);
        }
    }

    public void Compute()
    {
        try
        {
            // Lua runtime errors surface as InterpreterException; catching them with the handler
            // name as a prefix keeps a faulty script from breaking the game's update call.
            script.Call(script.Globals["COMPUTE_AI"]);
        }
        catch (InterpreterException e)
        {
            Err("COMPUTE_AI=>" + e.DecoratedMessage);
        }
    }

    public void OnFinishRace()
    {
        try
        {
            script.Call(script.Globals["ON_FINISH_RACE"]);
        }
        catch (InterpreterException e)
        {
            Err("ON_FINISH_RACE=>" + e.DecoratedMessage);
        }
    }

    public void OnRaceStart()
    {
        try
        {
            script.Call(script.Globals["ON_RACE_START"]);
        }
        catch (InterpreterException e)
        {
            Err("ON_RACE_START=>" + e.DecoratedMessage);
        }
    }

    public void OnVehicleCollide(bool isAgainstPlayer, byte otherPlayerRank)
    {
        try
        {
            // MoonSharp converts the arguments on the way in: the bool becomes a Lua boolean and
            // the byte rank a Lua number.
            script.Call(script.Globals["ON_COLLISION"], isAgainstPlayer, otherPlayerRank);
        }
        catch (InterpreterException e)
        {
            Err("ON_COLLISION=>" + e.DecoratedMessage);
        }
    }

    private void LoadScript(string lua)
    {
        try
        {
            // The Lua standard library is limited to MoonSharp's soft-sandbox preset, plus the
            // dynamic module.
            script = new Script(
                CoreModules.Preset_SoftSandbox |
                CoreModules.Dynamic);
            // Functions are injected before DoString so that top-level script code can already
            // call them.
            InjectFunctions(script);
            script.DoString(lua);
        }
        catch (InterpreterException e)
        {
            Err(e.Message);

            // A script that fails to parse or errors at top level aborts construction, whereas
            // errors in later handler calls are only logged.
            throw new ScriptErrorException(e.DecoratedMessage);
        }
    }

    private void InjectFunctions(Script script)
    {
        script.Globals["LOG"] = (Action<DynValue>)Log;
        script.Globals["HORN"] = (Action)driver.Horn;
        // Does nothing when no power-up is held; otherwise it fires the power-up locally and
        // broadcasts it over the network with this driver's id.
        script.Globals["TRIGGER_POWERUP"] =
            (Action)(() =>
            {
                if (driver.heldPowerUp.HasValue)
                {
                    PowerUp.EType powerType = driver.heldPowerUp.Value;

                    driver.TriggerPowerUp(powerType);
                    Game.network.SendPowerUpTrigger(powerType, driver.id);
                }
            });
        script.Globals["REPLACE_CAR"] = (Action)driver.ReplaceOnTrackElement;
        script.Globals["SET_AI_INPUTS"] =
            (Action<Table>)(inputs => {
                driver.SetZombieInputs((float)inputs.Get("x").Number, (float)inputs.Get("y").Number);
            });
        script.Globals["HAS_POWERUP"] =
            (Func<bool>)(() => driver.heldPowerUp.HasValue);
        script.Globals["IS_PARALYZED"] = (Func<bool>)vehicle.IsParalyzed;
        script.Globals["IS_BEING_RETURNED"] = (Func<bool>)driver.IsBeingReturned;
        script.Globals["GET_VEHICLE"] = (Func<string>)(() => driver.sheetName);
        script.Globals["GET_NAME"] = (Func<string>)(() => driver.playerName);
        script.Globals["GET_TRACK_ADVANCEMENT"] =
            (Func<byte, DynValue>)(rank =>
            {
                try
                {
                    // Rank is 1-based, so rank 1 reads index 0. Any exception, including a rank of
                    // 0 or one past the last position, yields nil to Lua.
                    return DynValue.NewNumber(Game.race.GetAllPositions()[rank - 1].GetTrackAdvancement().Sum());
                }
                catch
                {
                    return DynValue.Nil;
                }
            });
        script.Globals["GET_RANK"] =
            (Func<int>)(() => Game.race.GetPositionOf(driver));
        script.Globals["GET_VELOCITY"] =
            (Func<float>)(() => driver.GetVelocity().magnitude);
        script.Globals["GET_NEXT_TRACKPART_RELATIVE_POSITION"] =
            (Func<Dictionary<string, float>>)(() =>
            {
                // Target point in the car's local space seen from above (x to the right, y ahead),
                // each axis clamped to [-1, 1]. A point 5 units to the right gives x = 1.
                Vector3 relative = vehicle.transform.InverseTransformPoint(driver.currentTrackElement.next.GetNavigationPosition());
                Dictionary<string, float> dict = new Dictionary<string, float>();

                dict.Add("x", Mathf.Clamp(relative.x, -1, 1));
                dict.Add("y", Mathf.Clamp(relative.z, -1, 1));

                return dict;
            });
        script.Globals["GET_WORLD_POSITION"] =
            (Func<Table>)(() =>
            {
                return VectorToTable(script, vehicle.transform.position);
            });
        script.Globals["GET_FORWARD_AXIS"] =
            (Func<Table>)(() =>
            {
                return VectorToTable(script, vehicle.transform.forward);
            });
        script.Globals["GET_PLAYER_WORLD_POSITION"] =
            (Func<byte, Table>)(rank =>
            {
                // This local shadows the driver field, so the lookup targets the racer at the
                // given rank, not this AI.
                Driver driver;

                try
                {
                    driver = Game.race.GetAllPositions()[rank - 1];
                }
                catch
                {
                    // A null Table reaches Lua as nil, the same signal GET_TRACK_ADVANCEMENT uses
                    // for a bad rank.
                    return null;
                }

                return VectorToTable(script, driver.vehicleTransform.position);
            });
    }

    private void Log(DynValue value)
    {
        InitializeLogger();
        logger.Info(value.ToString());
        onLoggedLine?.Invoke(value.ToString());
    }

    private void Err(string str)
    {
        InitializeLogger();
        logger.Error(str);
        onLoggedLine?.Invoke(str);
    }

    /// <summary>
    /// The table is created with the calling script as owner, which MoonSharp needs in order to
    /// hand it back to that script.
    /// </summary>
    private static Table VectorToTable(Script owner, Vector3 vector3)
    {
        Table table = new Table(owner);
        table["x"] = vector3.x;
        table["y"] = vector3.y;
        table["z"] = vector3.z;

        return table;
    }

    private static void InitializeLogger()
    {
        if (logger != null)
        {
            return;
        }

        logger = new Logger("AI_LUA", true, false);
    }

    /// <summary>
    /// Thrown when there is no script to load or the named one cannot be found;
    /// ScriptErrorException covers scripts that load but fail in the interpreter.
    /// </summary>
    public class MissingScriptException : Exception
    {
        public MissingScriptException(string str) : base(str)
        {
        }
    }

    public class ScriptErrorException : Exception
    {
        public ScriptErrorException(string str) : base(str)
        {
        }
    }
}
