/*
 * Holds a fixed-length float vector with per-component min, max and default values. Writes are
 * clamped, and after each change a callback receives the first three components as a Vector3.
 * Values round-trip through a SimpleJSON array stored under the vector's name, and a vector still
 * at its defaults is skipped on save unless forced.
 */
using System.Linq;
using UnityEngine;

namespace Fendatro
{
public class VectorN
{
    public delegate void SetVectorCallback(Vector3 value);

    public float[] val;
    public float[] min;
    public float[] max;
    public float[] defaultVal;
    public int     dim;

    public SetVectorCallback OnVector3Changed;
    public string[]          value_names;

    public string name;

    /// <summary>
    /// The default array sets dim, so min and max must be at least dim long. SetValToDefault runs
    /// before the callback is attached, so construction fires nothing.
    /// </summary>
    public VectorN(string paramName, float[] defVal, float[] minVal, float[] maxVal, SetVectorCallback valueCallback)
    {
        defaultVal = defVal;
        dim        = defaultVal.Length;
        min        = minVal;
        max        = maxVal;
        val        = new float[dim];
        SetValToDefault();
        name = paramName;
        if (valueCallback != null)
            OnVector3Changed += valueCallback;
    }

    public void SetValue(int i, float v)
    {
        // Clamped before the equality check, so an out-of-range value whose clamped result
        // matches the stored value fires no callback.
        if (v > max[i])
            v = max[i];
        else if (v < min[i]) v   = min[i];
        if (val[i] == v) return;
        val[i]                   = v;
        OnVector3Changed?.Invoke(GetV3());
    }

    /// <summary>
    /// Reads only components 0 to 2, so dim must be at least 3 or this throws; any further
    /// components are ignored.
    /// </summary>
    public Vector3 GetV3()
    {
        return new Vector3(val[0], val[1], val[2]);
    }

    public void SetValToDefault()
    {
        defaultVal.CopyTo(val, 0);
        OnVector3Changed?.Invoke(GetV3());
    }

    public void LoadJSON(SimpleJSON.JSONClass jc, bool setMissingToDefault = true)
    {
        if (!jc.HasKey(name))
        {
            if (setMissingToDefault)
                SetValToDefault();
            return;
        }

        try
        {
            SimpleJSON.JSONArray ja = jc[name].AsArray;
            if (ja.Count != val.Length)
                Log.u(string.Format("JSON data \"{0}\" JA[{1}] != VectorN[{2}], possibly saved in other version.",
                    name, ja.Count, val.Length));

            // A shorter saved array fills only the leading components. For example, two saved
            // values in a three-component vector leave index 2 to the default below, or unchanged
            // when setMissingToDefault is false.
            int end = ja.Count < val.Length ? ja.Count : val.Length;
            int i   = 0;
            for (; i < end; i++)
                val[i] = Mathf.Clamp(ja[i].AsFloat, min[i], max[i]);
            if (setMissingToDefault)
                for (; i < val.Length; i++)
                    val[i] = defaultVal[i];

            OnVector3Changed?.Invoke(GetV3());
        }
        catch (System.Exception)
        {
            Log.u("wrong JSON save data \"" + name + "\"");
            SetValToDefault();
        }
    }

    public bool SaveJSON(SimpleJSON.JSONClass jc, bool forceStore = false)
    {
        // Returning false means no key is written, so a later LoadJSON finds no entry and restores
        // the defaults.
        if (!forceStore && val.SequenceEqual(defaultVal)) return false;
        SimpleJSON.JSONArray js = new SimpleJSON.JSONArray();
        foreach (float v in val)
            js.Add(null, v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        jc[name] = js;
        return true;
    }

    public override string ToString()
    {
        string s = "[";
        int    i = 0;
        for (; i < dim - 1; i++)
            s += string.Format("{0:F3}, ", val[i]);
        s += string.Format("{0:F3}]", val[i]);
        return s;
    }
}
}
