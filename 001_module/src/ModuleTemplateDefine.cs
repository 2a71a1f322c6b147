/*
 * Serializable data types for module templates, plus a lazily built static list of template type
 * entries. The list is read on first access to TemplateTypeEntries: first from a TemplateType text
 * asset in Resources, then from TemplateType.json in the extension config folder. Entries from the
 * file are added only when their TypeId is not yet present, so built-in entries are never
 * replaced. The result is kept in a static field and not rebuilt afterwards.
 */
using System.IO;
using System.Collections.Generic;

using lanralia.pelletor.module;
using UnityEditor;
using UnityEngine;

[System.Serializable]
public class ModuleTemplateTypeEntry
{
    public int TypeId;          //物料类型ID
    public string TemplateName;   //模板名称
    public string ParamFormat;  //模块参数格式
    public string Description;  //模板描述

    public ModuleTemplateTypeEntry(int id, string name, string paramFormat, string desc)
    {
        this.TypeId = id;
        this.TemplateName = name;
        this.ParamFormat = paramFormat;
        this.Description = desc;
    }
}

[System.Serializable]
public class DevSourceTemplate
{
    public string id;   // 模板ID（格式：URL+"~"+module_type）
    public string ident;   // 模块的唯一id，由代码打包工具生成
    public ModuleType moduleType;   // 模块类型
    public string name; // 模板名称
    public string version;  // 模板版本
    public string fileName;    // 模板文件名
    public string downloadUrl; // 远程下载路径
    public string description;   // 模板描述

}
[System.Serializable]
public class DevSourceTemplateData
{
    public List<DevSourceTemplate> SourceCodeTemplates;
}

public class ModuleTemplateTypeList
{
    public List<ModuleTemplateTypeEntry> PoiTemplateTypeList;
}

public static class ModuleTemplateDefine
{
    private static ModuleTemplateTypeList s_templateTypeList;
    public static List<ModuleTemplateTypeEntry> TemplateTypeEntries
    {
        get
        {
            // Built only on first access; later changes to either source are not picked up by this
            // cache.
            if (s_templateTypeList == null) s_templateTypeList = ReadTemplateListFiles();
            return s_templateTypeList.PoiTemplateTypeList;
        }
    }

    private static ModuleTemplateTypeList ReadTemplateListFiles()
    {
        ModuleTemplateTypeList _list = new ModuleTemplateTypeList();

        // 读取资产目录下的配置文件
        _list.PoiTemplateTypeList = new List<ModuleTemplateTypeEntry>();
        // A missing or empty asset, or JSON without entries, leaves the list empty rather than
        // failing.
        TextAsset json = Resources.Load<TextAsset>("TemplateType");
        if (json != null && !string.IsNullOrEmpty(json.text))
        {
            ModuleTemplateTypeList _updateList
                = JsonUtility.FromJson<ModuleTemplateTypeList>(json.text);
            if (_updateList != null
                && _updateList.PoiTemplateTypeList != null
                && _updateList.PoiTemplateTypeList.Count > 0)
            {
                _list.PoiTemplateTypeList.AddRange(_updateList.PoiTemplateTypeList);
            }
        }

        string filePath = ModuleSettings.Instance.ExtendConfigPath() + "/TemplateType.json";
        if (File.Exists(filePath)) 
        {
            string jsonText = File.ReadAllText(filePath);
            if (!string.IsNullOrEmpty(jsonText))
            {
                ModuleTemplateTypeList _updateList
                    = JsonUtility.FromJson<ModuleTemplateTypeList>(jsonText);
                // 不允许 覆盖 原本的数据
                foreach (ModuleTemplateTypeEntry item in _updateList?.PoiTemplateTypeList ?? new List<ModuleTemplateTypeEntry>())
                {
                    ModuleTemplateTypeEntry _entry = _list.PoiTemplateTypeList.Find((e) => e.TypeId == item.TypeId);
                    if (_entry == null)
                    {
                        _list.PoiTemplateTypeList.Add(item);
                    }
                }

            }
        }

        return _list;

    }
}
