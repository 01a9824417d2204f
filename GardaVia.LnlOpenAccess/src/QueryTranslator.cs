namespace GardaVia.LnlOpenAccess
{
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Globalization;
    using Newtonsoft.Json;
    using GardaVia.Attributes;
    using GardaVia.PacsCmn.Attributes;

    internal class QueryTranslator : ExpressionVisitor
    {
        /// <summary>
        /// Values are sequential rather than bit flags, so they are only compared for equality,
        /// never combined.
        /// </summary>
        [Flags]
        private enum CurrentClause
        {
            None = 0,
            Filter = 1,
            OrderBy = 2,
            Contains = 3,
            ThenBy = 4,
            StartsWith = 5,
            EndsWith = 6,
            StartPage = 7,
            EndPage = 8
        }

        /// <summary>
        /// Set by a member access with ApiDataQueryField, consumed by the next constant so the
        /// constant is rendered as the field's declared type.
        /// </summary>
        Type convertNextConstant = null;
        /// <summary>
        /// Set by StaticFieldName on a dropdown field; the next string constant is swapped for its
        /// integer key.
        /// </summary>
        private bool strToIntForDropdown = false;
        private Dictionary<int, string> dropdownPropMap = null;
        private CurrentClause _currClause = CurrentClause.None;
        /// <summary>
        /// ThenBy keys are gathered apart and appended after the OrderBy key, because the outermost
        /// ThenBy call is visited before the inner OrderBy. Each key is put in front of the keys
        /// already gathered, as those belong to later ThenBy calls.
        /// </summary>
        private string thenByClause = string.Empty;
        private OpenAccessQueryOptions _qOpts = new OpenAccessQueryOptions();

        internal QueryTranslator()
        {
        }

        internal OpenAccessQueryOptions Translate(Expression expression)
        {
            this.Visit(expression);
            if (!string.IsNullOrWhiteSpace(thenByClause))
            {
                _qOpts.OrderByString += thenByClause;
            }

            return _qOpts;
        }

        /// <summary>
        /// Same as the other overload, plus page size and start page. A First query keeps page size
        /// 1 because ReturnSingle blocks the override.
        /// </summary>
        internal OpenAccessQueryOptions Translate(Expression expression, int pageSize)
        {
            this.Visit(expression);
            if (!string.IsNullOrWhiteSpace(thenByClause))
            {
                _qOpts.OrderByString += thenByClause;
            }
            
            if (_qOpts.PageSize != pageSize && !_qOpts.ReturnSingle)
            {
                _qOpts.PageSize = pageSize;
            }

            // Skip's count is used directly as the page number, not an item offset; Skip(0) leaves
            // PageNumber unset.
            if(_qOpts.StartPage > 0)
            {
                _qOpts.PageNumber = _qOpts.StartPage;
            }
            
            return _qOpts;
        }

        protected static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }

            return e;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            // The source (Arguments[0]) is visited first, so operators chained below a Where are
            // translated too; the filters of several Where calls are joined by AND.
            if (m.Method.DeclaringType == typeof(Queryable) && m.Method.Name == "Where")
            {
                this.Visit(m.Arguments[0]);
                this._currClause = CurrentClause.Filter;
                if (!string.IsNullOrEmpty(_qOpts.FilterString))
                {
                    this.Append(" AND ");
                }
                var lambda = (LambdaExpression)StripQuotes(m.Arguments[1]);
                this.Visit(lambda.Body);
                this._currClause = CurrentClause.None;
                return m;
            }

            // First, FirstOrDefault, Single and SingleOrDefault come here. A predicate passed to
            // First(x => ...) in Arguments[1] is translated as a Where on the source.
            if (m.Method.DeclaringType == typeof(Queryable) && (m.Method.Name.StartsWith("First") || m.Method.Name.StartsWith("Single")))
            {
                var lambda = m.Arguments.Count > 1 ? Expression.Call(typeof(Queryable), "Where", m.Method.GetGenericArguments(), m.Arguments[0], m.Arguments[1]) : StripQuotes(m.Arguments[0]);
                // Single reads two items, so that a second match can be reported.
                _qOpts.PageSize = m.Method.Name.StartsWith("Single") ? 2 : 1;
                _qOpts.ReturnSingle = true; //first and firstordefault causes a result of a single item and not an enumerable
                // AllowNullReturn is true only for the OrDefault forms, so plain First with no match
                // can be reported as an error.
                _qOpts.AllowNullReturn = m.Method.Name.EndsWith("OrDefault");
                this.Visit(lambda);
                return m;
            }

            if (m.Method.DeclaringType == typeof(Queryable) && m.Method.Name.Contains("OrderBy"))
            {
                this._currClause = CurrentClause.OrderBy;
                var lambda = StripQuotes(m.Arguments[1]);
                if (m.Method.Name.Contains("Descending"))
                {
                    // Descending is written as a "-" prefix on the field name, e.g. "-Name".
                    this.Append("-");
                }

                this.Visit(lambda);
                this._currClause = CurrentClause.None;
                // base.VisitMethodCall goes on into the source so earlier operators such as Where
                // are also translated.
                return base.VisitMethodCall(m);
            }

            if (m.Method.DeclaringType == typeof(Queryable) && m.Method.Name.Contains("ThenBy"))
            {
                this._currClause = CurrentClause.ThenBy;
                var lambda = StripQuotes(m.Arguments[1]);
                var laterKeys = thenByClause;
                thenByClause = string.Empty;
                // Each ThenBy key is comma-prefixed, e.g. OrderBy(Name).ThenByDescending(Id)
                // gives "Name,-Id".
                this.Append(",");
                if (m.Method.Name.Contains("Descending"))
                {
                    this.Append("-");
                }

                this.Visit(lambda);
                thenByClause += laterKeys;
                this._currClause = CurrentClause.None;
                return base.VisitMethodCall(m);
            }

            // Matched with Contains, so any Queryable method whose name includes "Skip" lands
            // here. The count constant reaches Append under StartPage and is parsed as an int.
            if(m.Method.DeclaringType == typeof(Queryable) && m.Method.Name.Contains("Skip"))
            {
                this._currClause = CurrentClause.StartPage;
                var lambda = StripQuotes(m.Arguments[1]);
                this.Visit(lambda);
                this._currClause = CurrentClause.None;
                return base.VisitMethodCall(m);
            }

            // Take's count becomes EndPage the same way. The clause is reset afterwards, so the
            // counts met again while visiting the source are not taken as pages.
            if (m.Method.DeclaringType == typeof(Queryable) && m.Method.Name.Contains("Take"))
            {
                this._currClause = CurrentClause.EndPage;
                var lambda = StripQuotes(m.Arguments[1]);
                this.Visit(lambda);
                this._currClause = CurrentClause.None;
                return base.VisitMethodCall(m);
            }


            // Only string.Contains counts; Enumerable.Contains on a list is not a string method
            // and is rejected at the end.
            // The string methods occur only in a filter, so afterwards the clause goes back to
            // Filter and the rest of the predicate is still written.
            if (m.Method.DeclaringType == typeof(string) && m.Method.Name == "Contains")
            {
                _currClause = CurrentClause.Contains;
                var lambda = StripQuotes(m.Object);
                this.Visit(lambda);
                this.Append(" LIKE ");
                // Visit the argument to the method (the value to use
                // in the Contains method to produce the equivalent SQL)
                lambda = StripQuotes(m.Arguments[0]);
                this.Visit(lambda);
                _currClause = CurrentClause.Filter;
                return m;
            }

            if (m.Method.DeclaringType == typeof(string) && m.Method.Name == "StartsWith")
            {
                _currClause = CurrentClause.StartsWith;
                var lambda = StripQuotes(m.Object);
                this.Visit(lambda);
                this.Append(" LIKE ");
                // Set again because visiting the target expression may have changed the clause.
                _currClause = CurrentClause.StartsWith;
                lambda = StripQuotes(m.Arguments[0]);
                this.Visit(lambda);
                _currClause = CurrentClause.Filter;
                return m;
            }

            if (m.Method.DeclaringType == typeof(string) && m.Method.Name == "EndsWith")
            {
                _currClause = CurrentClause.EndsWith;
                var lambda = StripQuotes(m.Object);
                this.Visit(lambda);
                this.Append(" LIKE ");
                _currClause = CurrentClause.EndsWith;
                lambda = StripQuotes(m.Arguments[0]);
                this.Visit(lambda);
                _currClause = CurrentClause.Filter;
                return m;
            }

            if(m.Method.Name == "StaticFieldName")
            {
                // The field name comes from the argument's expression text with quotes removed, so
                // only a string literal argument gives a clean name.
                string fieldName = m.Arguments[0].ToString().Replace("\"", "");
                // Convert the FieldDropdownValue back into the intValue.
                var className = LnlClass.GetLnlClass(m.Method.DeclaringType);
                // Dropdown mapping is used only when the class has a property of this name with
                // possible values and the generic argument is string; the constant that follows is
                // then sent as the integer key.
                if (OAContext.OaClassProperties.ContainsKey(className) && OAContext.OaClassProperties[className].Any(p => p.PropertyName == fieldName && p.PossibleValues != null && p.PossibleValues.Count > 0) && m.Method.IsGenericMethod && m.Method.GetGenericArguments()[0] == typeof(string))
                {
                    var currentProp = OAContext.OaClassProperties[className].FirstOrDefault(p => p.PropertyName == fieldName);
                    if (currentProp != null)
                    {
                        dropdownPropMap = currentProp.PossibleValues;
                        strToIntForDropdown = true;
                    }
                }
                this.Append(fieldName);
                return m;
            }

            if (m.Method.DeclaringType == typeof(DateTime))
            {
                // Calls such as DateTime.Now are evaluated here, while the query is translated,
                // not later on the server.
                var compileTimeDateTime = (DateTime)Expression.Lambda(m).Compile().DynamicInvoke();
                // Fractional seconds are cut off and Kind is kept. For example, 10:15:30.789 UTC
                // becomes "2024-01-02T10:15:30Z"-style ISO text.
                var roundedCompileTimeDateTime = new DateTime(compileTimeDateTime.Year, compileTimeDateTime.Month, compileTimeDateTime.Day, compileTimeDateTime.Hour, compileTimeDateTime.Minute, compileTimeDateTime.Second, compileTimeDateTime.Kind);
                var dateString = JsonConvert.SerializeObject(roundedCompileTimeDateTime, new JsonSerializerSettings
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat
                });
                this.Append(dateString);
                return m;
            }

            throw new NotSupportedException(string.Format("The method ‘{0}’ is not supported", m.Method.Name));
        }

        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    // NOT is written before its operand in parentheses, so !(a && b) negates the
                    // whole group.
                    this.Append(" NOT (");
                    this.Visit(u.Operand);
                    this.Append(")");
                    break;
                // Casts are dropped, so enum and nullable comparisons are sent as the underlying
                // value.
                case ExpressionType.Convert:
                    this.Visit(u.Operand);
                    break;
                case ExpressionType.Quote:
                    this.Visit(u.Operand);
                    break;
                default:
                    throw new NotSupportedException(string.Format("The unary operator ‘{0}’ is not supported", u.NodeType));
            }
            return u;
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            // An OR is written in parentheses, so it keeps its grouping inside an AND.
            bool group = b.NodeType == ExpressionType.Or || b.NodeType == ExpressionType.OrElse;
            if (group)
            {
                this.Append("(");
            }
            this.Visit(b.Left);
            switch (b.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    this.Append(" AND ");
                    break;

                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    this.Append(" OR ");
                    break;

                case ExpressionType.Equal:
                    this.Append(" = ");
                    break;

                case ExpressionType.NotEqual:
                    this.Append(" != ");
                    break;

                case ExpressionType.LessThan:
                    this.Append(" < ");
                    break;

                case ExpressionType.LessThanOrEqual:
                    this.Append(" <= ");
                    break;

                case ExpressionType.GreaterThan:
                    this.Append(" > ");
                    break;

                case ExpressionType.GreaterThanOrEqual:
                    this.Append(" >= ");
                    break;

                default:
                    throw new NotSupportedException(string.Format("The binary operator ‘{0}’ is not supported", b.NodeType));
            }

            this.Visit(b.Right);
            if (group)
            {
                this.Append(")");
            }
            return b;
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            IQueryable q = c.Value as IQueryable;
            if (q == null)
            {
                if (c.Value == null)
                {
                    this.Append("null");
                }
                else
                {
                    TypeCode typeCode = Type.GetTypeCode(c.Value.GetType());
                    if (this.convertNextConstant != null)
                    {
                        // The field's declared type overrides the constant's runtime type, then is
                        // cleared so it applies to only one constant.
                        typeCode = Type.GetTypeCode(this.convertNextConstant);
                        this.convertNextConstant = null;
                    }

                    switch (typeCode)
                    {
                        case TypeCode.Boolean:
                            // Booleans are sent as 1 or 0.
                            this.Append(((bool)c.Value == true ? 1 : 0).ToString());
                            break;
                        case TypeCode.String:
                            if (this.strToIntForDropdown)
                            {
                                // A string with no match in the map is left out entirely, and the
                                // flag is still cleared.
                                if (dropdownPropMap != null && dropdownPropMap.ContainsValue(c.Value.ToString()))
                                {
                                    this.Append(dropdownPropMap.First(m => m.Value == c.Value.ToString()).Key.ToString());
                                }

                                this.strToIntForDropdown = false;
                                dropdownPropMap = null;
                            }
                            else
                            {
                                this.Append(@"""");
                                // Contains gives "%x%", StartsWith gives "x%", EndsWith gives
                                // "%x".
                                if (_currClause == CurrentClause.Contains || _currClause == CurrentClause.EndsWith)
                                {
                                    this.Append("%");
                                }

                                this.Append(EscapeStringLiteral(c.Value.ToString()));

                                if (_currClause == CurrentClause.Contains || _currClause == CurrentClause.StartsWith)
                                {
                                    this.Append("%");
                                }

                                this.Append(@"""");
                            }
                            break;
                        // Constants of non-primitive types, such as the query's own root
                        // IQueryable, are rejected here, but an IQueryable is skipped earlier.
                        case TypeCode.Object:
                            throw new NotSupportedException(string.Format("The constant for ‘{0}’ is not supported", c.Value));
                        case TypeCode.DateTime:
                            var currentDateTime = (DateTime)c.Value;
                            var roundedCurrentDateTime = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, currentDateTime.Hour, currentDateTime.Minute, currentDateTime.Second, currentDateTime.Kind);
                            var dateString = JsonConvert.SerializeObject(roundedCurrentDateTime, new JsonSerializerSettings
                            {
                                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                                DateFormatHandling = DateFormatHandling.IsoDateFormat
                            });
                            this.Append(dateString);
                            break;
                        default:
                            // Numbers are written in the invariant culture, so the decimal
                            // separator is always a point.
                            this.Append(Convert.ToString(c.Value, CultureInfo.InvariantCulture));
                            break;
                    }
                }
            }

            return c;
        }

        protected override Expression VisitMember(MemberExpression m)
        {
            switch (m.Expression?.NodeType)
            {
                case ExpressionType.Parameter:
                    // A static member (null Expression) is evaluated below, as a captured value is.
                    if (m.Expression != null)
                    {
                        // Can no longer work on an interface, have to work on the implementation.
                        Type implementationType = OaClassMapper.GetPacsInterfaceImplementationType(m.Member.ReflectedType);

                        // Find the object that contains the actual get property - likely PacsFieldsBasic
                        // Grab the ApiDataQueryField property so that the difference fields can be correctly reported and filtered.
                        var prop = implementationType.GetProperty(m.Member.Name, BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                        // prop is null when the implementation has no public instance property of
                        // that name, which causes a NullReferenceException.
                        var ApiDataQueryFieldAttr = (ApiDataQueryFieldAttribute)prop.GetCustomAttribute(typeof(ApiDataQueryFieldAttribute), true);

                        if (ApiDataQueryFieldAttr != null)
                        {
                            var fieldName = ApiDataQueryFieldAttr.Name;
                            this.convertNextConstant = ApiDataQueryFieldAttr.DataType;
                            this.Append(fieldName);
                        }
                        else
                        {
                            // A field without the attribute clears a type left by an earlier
                            // field, e.g. an OrderBy key, so its own constant keeps its type.
                            this.convertNextConstant = null;
                            this.Append(m.Member.Name);
                        }
                    }
                    return m;
                case ExpressionType.Call:
                    this.Visit(m.Expression);
                    return m;
                case null:
                case ExpressionType.Constant:
                    // Captured closure values and static members are evaluated now and written as
                    // constants are: strings quoted and escaped, dates as ISO text.
                    var value = Expression.Lambda(m).Compile().DynamicInvoke();
                    this.VisitConstant(Expression.Constant(value));
                    return m;
                case ExpressionType.MemberAccess:
                    // A member of a captured object is evaluated whole, like a captured value.
                    var folded = Evaluator.PartialEval(m);
                    this.Visit(folded is ConstantExpression ? folded : m.Expression);
                    return m;
            }
            return m;
        }

        private static string EscapeStringLiteral(string value)
        {
            // Backslash is escaped first, so the backslashes added for quotes are not doubled
            // again.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Append(string value)
        {
            // Text written under None is discarded.
            switch (_currClause)
            {
                case CurrentClause.Filter:
                    _qOpts.FilterString += value;
                    break;
                case CurrentClause.OrderBy:
                    _qOpts.OrderByString += value;
                    break;
                case CurrentClause.ThenBy:
                    thenByClause += value;
                    break;
                case CurrentClause.Contains:
                    _qOpts.FilterString += value;
                    break;
                case CurrentClause.StartsWith:
                    _qOpts.FilterString += value;
                    break;
                case CurrentClause.EndsWith:
                    _qOpts.FilterString += value;
                    break;
                case CurrentClause.StartPage:
                    int startNum = 0;
                    if(int.TryParse(value,out startNum))
                    {
                        _qOpts.StartPage = startNum;
                    }
                    break;
                case CurrentClause.EndPage:
                    int endNum = 0;
                    if (int.TryParse(value, out endNum))
                    {
                        _qOpts.EndPage = endNum;
                    }
                    break;
            }
        }
    }
}
