// Stand-in for Windows Workflow Foundation 3 (System.Workflow.*), which Mono ships as empty facades
// and no package registry serves. It holds only the types the workflow action uses: activities
// with dependency properties, and the attributes on them. Running an activity is the host's part:
// it calls Execute directly.
using System;
using System.Collections.Generic;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Initialized = 0,
        Executing = 1,
        Canceling = 2,
        Closed = 3,
        Compensating = 4,
        Faulting = 5,
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public object DefaultValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        public PropertyMetadata DefaultMetadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return Register(name, propertyType, ownerType, null);
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty { DefaultMetadata = defaultMetadata };
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> mValues = new Dictionary<DependencyProperty, object>();

        /// <summary>
        /// An unset property gives its registered default, or null when it has none.
        /// </summary>
        public object GetValue(DependencyProperty dependencyProperty)
        {
            object value;
            if (mValues.TryGetValue(dependencyProperty, out value))
                return value;
            return dependencyProperty.DefaultMetadata == null ? null : dependencyProperty.DefaultMetadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            mValues[dependencyProperty] = value;
        }
    }

    public class ActivityExecutionContext
    {
    }

    public class Activity : DependencyObject
    {
        public string Name { get; set; }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    public class CompositeActivity : Activity
    {
        private readonly ActivityCollection mActivities;

        public CompositeActivity() { mActivities = new ActivityCollection(this); }

        public ActivityCollection Activities { get { return mActivities; } }

        /// <summary>
        /// Children may be added only while this is true, as in the designer-generated code.
        /// </summary>
        protected internal bool CanModifyActivities { get; set; }
    }

    public sealed class ActivityCollection : List<Activity>
    {
        private readonly CompositeActivity mOwner;

        internal ActivityCollection(CompositeActivity owner) { mOwner = owner; }

        public new void Add(Activity activity)
        {
            if (!mOwner.CanModifyActivities)
                throw new InvalidOperationException("Activities can't be modified now.");
            base.Add(activity);
        }
    }

    public sealed class FaultHandlersActivity : CompositeActivity
    {
    }

    public sealed class CancellationHandlerActivity : CompositeActivity
    {
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption
    {
        None = 0,
        Optional = 1,
        Required = 2,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ValidationOptionAttribute : Attribute
    {
        public ValidationOptionAttribute(ValidationOption validationOption) { ValidationOption = validationOption; }
        public ValidationOption ValidationOption { get; private set; }
    }
}

namespace System.Workflow.Activities
{
    public class SequenceActivity : System.Workflow.ComponentModel.CompositeActivity
    {
    }
}
