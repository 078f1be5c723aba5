/*
 * Memberless marker attribute; applying it to a target is its only information.
 */
using System;

namespace Simple.Data
{
    public class ExtentionProperty:Attribute
    {

    }
}
